/*
 * Stand-in for the Windows APIs that the SOS tool (Quadania.Sos) calls in WinPE: kernel32's firmware variable
 * call, mpr.dll's network drive mapping and wimgapi.dll's WIM mounting. Quadania.Sos.exe.config maps those
 * DllImports here with Mono dllmaps. Each call is printed to stderr; Mono hands errno on as the Win32 last error.
 */
#include <errno.h>
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_NOT_SUPPORTED 50
#define ERROR_ENVVAR_NOT_FOUND 203

/* Like Windows: fails with ERROR_INVALID_FUNCTION on BIOS firmware, and with another error on UEFI
   (the variable asked for does not exist). The firmware is the host's. */
uint32_t GetFirmwareEnvironmentVariableA(const char *name, const char *guid, void *buffer, uint32_t size)
{
    int uefi = access("/sys/firmware/efi", F_OK) == 0;
    fprintf(stderr, "winpe: GetFirmwareEnvironmentVariableA(\"%s\", %s): %s firmware\n", name, guid, uefi ? "UEFI" : "BIOS");
    errno = uefi ? ERROR_ENVVAR_NOT_FOUND : ERROR_INVALID_FUNCTION;
    return 0;
}

typedef struct
{
    int32_t dwScope, dwType, dwDisplayType, dwUsage;
    const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

/* No SMB client on this host: the drive is not mapped. */
int32_t WNetAddConnection2(NETRESOURCE *resource, const char *password, const char *username, int32_t flags)
{
    fprintf(stderr, "winpe: WNetAddConnection2(%s -> %s, user %s): not supported here\n",
        resource->lpLocalName, resource->lpRemoteName, username ? username : "");
    return ERROR_NOT_SUPPORTED;
}

/* No WIM driver on this host: mounting fails (FALSE) and there is nothing to unmount. */
int32_t WIMMountImage(const uint16_t *mountPath, const uint16_t *wimFileName, int32_t imageIndex, const uint16_t *tempPath)
{
    fprintf(stderr, "winpe: WIMMountImage(image %d): not supported here\n", imageIndex);
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

int32_t WIMUnmountImage(const uint16_t *mountPath, const uint16_t *wimFileName, int32_t imageIndex, int32_t commitChanges)
{
    fprintf(stderr, "winpe: WIMUnmountImage(image %d): not supported here\n", imageIndex);
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

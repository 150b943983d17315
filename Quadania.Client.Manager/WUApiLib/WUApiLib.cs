/*
 * Declares late-bound COM interfaces of the Windows Update Agent API. A session hands out a
 * searcher, a downloader and an installer; Search takes a criteria string and returns a result
 * whose Updates collection lists IUpdate entries with title, categories, download state, support
 * link and KB article ids. Chosen updates are added to an UpdateCollection that is assigned to the
 * downloader and then the installer, and Install returns a result that tells whether a reboot is
 * required.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    /// <summary>
    /// Dispatch-only interface: every call goes through IDispatch by DispId, so each DispId, not
    /// the member order, must match the Windows Update type library, and the Guid must match the
    /// interface id that is queried.
    /// </summary>
    [ComImport]
    [Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    public interface ICategory
    {
        /// <summary>
        /// DispId 0 is the default member, which agrees with the DefaultMember attribute naming
        /// Name.
        /// </summary>
        [DispId(0)]
        string Name
        {
            // The returned BSTR is marshaled into a managed string.
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(1610743815)]
        string Type
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    /// <summary>
    /// Inheriting IEnumerable lets foreach walk the categories through the dispatch enumerator.
    /// </summary>
    [ComImport]
    [Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICategoryCollection : IEnumerable
    {
        /// <summary>
        /// Default member with DispId 0; indexes are zero-based, up to Count - 1.
        /// </summary>
        [DispId(0)]
        ICategory this[[In] int index]
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1610743809)]
        int Count { get; }
    }

    /// <summary>
    /// Result of one Install call; its reboot flag is the one member declared here.
    /// </summary>
    [ComImport]
    [Guid("A43C56D6-7451-48D4-AF96-B6CD2D0D9B7A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IInstallationResult
    {
        /// <summary>
        /// Read from the object that IUpdateInstaller.Install returns.
        /// </summary>
        [DispId(1610743810)]
        bool RebootRequired { get; }
    }

    [ComImport]
    [Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISearchResult
    {
        [DispId(1610743811)]
        UpdateCollection Updates
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("6A92B07A-D821-4682-B423-5C805022CC4D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Title")]
    public interface IUpdate
    {
        /// <summary>
        /// Title is the default member, so the update's dispatch value is its title.
        /// </summary>
        [DispId(0)]
        string Title
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(1610743812)]
        ICategoryCollection Categories
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1610743824)]
        bool IsDownloaded { get; }

        [DispId(1610743842)]
        string SupportUrl
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// KB article ids come back as a StringCollection, not as an array.
        /// </summary>
        [DispId(1610743847)]
        StringCollection KBArticleIDs
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("7B929C68-CCDC-4226-96B1-8724600B54C2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateInstaller
    {
        /// <summary>
        /// Install takes no arguments, so it acts on whatever collection is assigned here.
        /// </summary>
        [DispId(1610743813)]
        UpdateCollection Updates
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        [DispId(1610743818)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IInstallationResult Install();
    }

    [ComImport]
    [Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateSearcher
    {
        /// <summary>
        /// The criteria string is passed as a BSTR, and the matching updates come back in the
        /// result's Updates collection.
        /// </summary>
        [DispId(1610743820)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchResult Search([In] [MarshalAs(UnmanagedType.BStr)] string criteria);
    }

    /// <summary>
    /// The zero-based indexer runs up to Count - 1.
    /// </summary>
    [ComImport]
    [Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface StringCollection : IEnumerable
    {
        [DispId(0)]
        string this[[In] int index]
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(1610743809)]
        int Count { get; }
    }

    /// <summary>
    /// Created empty by CLSID 13639463-00DB-4646-803D-528026140D88; the zero-based indexer runs
    /// up to Count - 1.
    /// </summary>
    [ComImport]
    [Guid("07F7438C-7709-4CA5-B518-91279288134E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UpdateCollection : IEnumerable
    {
        [DispId(0)]
        IUpdate this[[In] int index]
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1610743809)]
        int Count { get; }

        /// <summary>
        /// Add returns the index at which the update was stored.
        /// </summary>
        [DispId(1610743811)]
        int Add([In] [MarshalAs(UnmanagedType.Interface)] IUpdate value);
    }

    /// <summary>
    /// Set Updates before calling Download, which blocks until the download finishes.
    /// </summary>
    [ComImport]
    [Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UpdateDownloader
    {
        /// <summary>
        /// Download takes no arguments, so this assignment selects what it fetches.
        /// </summary>
        [DispId(1610743812)]
        UpdateCollection Updates
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        [DispId(1610743814)]
        void Download();
    }

    /// <summary>
    /// Created by CLSID 4CB43D7F-7EEE-4906-8698-60DA1C38F2FE; hands out the searcher, downloader
    /// and installer.
    /// </summary>
    [ComImport]
    [Guid("816858A4-260D-4260-933A-2585F1ABC76B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UpdateSession
    {
        [DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateSearcher CreateUpdateSearcher();

        [DispId(1610743813)]
        [return: MarshalAs(UnmanagedType.Interface)]
        UpdateDownloader CreateUpdateDownloader();

        [DispId(1610743814)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateInstaller CreateUpdateInstaller();
    }
}

// Namespaces the files import that hold nothing the manager uses.
namespace Quadania.Client.Manager.Downloaders
{
}

namespace Quadania.Common.Data
{
}

// Stand-in for host namespaces the plug-in imports without using their types (Brarovo.CashServer.Services.ExceptionExtenders, Brarovo.CashServer.Data.Tasks.Updates).
namespace Brarovo.CashServer.Services.ExceptionExtenders
{
    internal static class ExceptionExtendersNamespace
    {
    }
}

namespace Brarovo.CashServer.Data.Tasks.Updates
{
    internal static class UpdatesNamespace
    {
    }
}

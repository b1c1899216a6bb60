// Stand-in for the maker's resource library (BelveNex.Resources): the SharePoint trigger's messages.
namespace BelveNex.Resources.Triggers.SharePoint
{
    public static class R
    {
        public const string ErrorSharePointFailed_f = "SharePoint event listeners could not be added: {0}";
        public const string ErrorSharePointRemoveFailed_f = "SharePoint event listeners could not be removed: {0}";
        public const string ErrorLogon = "The account could not sign on.";
    }
}

// Stand-in for the maker's resource library (BelveNex.Resources): the File trigger's messages.
namespace BelveNex.Resources.Triggers.File
{
    public static class R
    {
        public const string FolderAccessible_f = "Folder {0} is accessible.";
        public const string FolderNotFound_f = "Folder {0} not found.";
    }
}

/*
 * HelpID and WebHelpID give each of the same five topics an id, with each class using its own
 * numbering.
 */
namespace BRARETEC.Backup
{
    class HelpID
    {
        public static readonly int OVERVIEW = 31255;
        public static readonly int SETTINGS = 31256;
        public static readonly int USERS = 31257;
        public static readonly int CHECKDATA = 31258;
        public static readonly int BACKUP = 31259;
    }

    class WebHelpID
    {
        public static readonly int OVERVIEW = 635;
        public static readonly int SETTINGS = 638;
        public static readonly int USERS = 639;
        public static readonly int CHECKDATA = 636;
        public static readonly int BACKUP = 637;
    }
}

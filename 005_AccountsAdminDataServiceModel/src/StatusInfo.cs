/*
 * Pairs a StatusEnum value with tooltip text for display.
 */
using System;

namespace AccountsAdminDataService.Model
{
    public enum StatusEnum
{
    Unknown,
    OK,
    InfoOnly,
    Warning,
    Error,
    Cancel
}

    public class StatusInfo
    {
        public StatusEnum Status { get; set; }

        /// <summary>
        /// Starts as empty text so an unset tooltip reads as empty; the setter still accepts null.
        /// </summary>
        private String _tooltip = String.Empty;
        public String Tooltip
        {
            get
            {
                return _tooltip;
            }
            set
            {
                _tooltip = value;
            }
        }
    }
}

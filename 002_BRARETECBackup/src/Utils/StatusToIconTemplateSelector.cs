/*
 * Picks the icon template a list shows for a row's status (a StatusEnum, or the status of a
 * StatusInfo); XAML sets the templates.
 */
using AccountsAdminDataService.Model;
using System.Windows;
using System.Windows.Controls;

namespace BRARETEC.Backup.Utils
{
    public class StatusToIconTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OKTemplate { get; set; }

        public DataTemplate WarningTemplate { get; set; }

        public DataTemplate ErrorTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var status = item is StatusInfo info ? info.Status : item as StatusEnum?;
            switch (status)
            {
                case StatusEnum.OK:
                    return OKTemplate;
                case StatusEnum.Warning:
                    return WarningTemplate;
                case StatusEnum.Error:
                    return ErrorTemplate;
            }
            return null;
        }
    }
}

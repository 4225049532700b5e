/*
 * Supplies the shared base for model items: a numeric Id, a selection flag that broadcasts a
 * message when it changes, and a PersistsSelection flag subclasses can override. OverviewItem is a
 * plain status, title, info and last-run record built on it.
 */
using System;
using Druid.Core;
using GalaSoft.MvvmLight.Messaging;

namespace AccountsAdminDataService.Model
{
    public abstract class ModelItemBase : ObjectBase
    {
        private uint _id;

        public uint Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private bool _isSelected;

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }

            set
            {
                // The message is sent only when Set reports a change, so assigning the current
                // value again sends nothing; recipients get this item as sender and the text
                // IsSelected.
                if (this.Set(() => IsSelected, ref this._isSelected, value))
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage(this, "IsSelected"));
            }
        }

        /// <summary>
        /// Returns false here; CompanyItem overrides it to return true.
        /// </summary>
        public virtual bool PersistsSelection
        {
            get { return false; }
        }

    }


    public class OverviewItem: ModelItemBase
{

        public StatusEnum Status { get; set; }
        public string Title { get; set; }
        public string Info { get; set; }
        public DateTime LastRun { get; set; }
        
    

    }
}

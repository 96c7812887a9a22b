/*
 * Holds one list row, an object id with its URLName, entity type and layout name, and raises
 * PropertyChanged only when URLName is set.
 */
using System.ComponentModel;
using Gssoft.Gscad.DatabaseServices;

namespace ExpressTools.URLCommands
{
	public class URLLstItem : INotifyPropertyChanged
    {
        string _urlName;

        public URLLstItem(ObjectId id, string urlName, string entityName, string layoutName)
        {
            this.Id = id;
            this.URLName = urlName;
            this.EntityType = entityName;
            this.LayoutName = layoutName;
        }

        public string URLName
        {
            get { return _urlName; }
            set
            {
                _urlName = value;
                // Fires on every set, even with an unchanged value, and also during construction.
                PropertyChanged(this, new PropertyChangedEventArgs("URLName"));
            }
        }

        public string EntityType { get; set; }

        public string LayoutName { get; set; }

        public ObjectId Id { get; set; }

        /// <summary>
        /// The empty default delegate keeps the event from being null, so raising it needs no null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}

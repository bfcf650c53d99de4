/*
 * Holds the list of server locations for binding. Assigning a new list raises a change
 * notification, while adding to or removing from the existing list does not.
 */
using System.Collections.Generic;
using DalvaTor.ViewModels;

namespace DalvaTor.Models
{
    public class LocationsModel : NotifyWindowViewModel
    {
        private List<LocationData> locations = new List<LocationData>();
        public List<LocationData> Locations
        {
            get
            {
                return locations;
            }
            set
            {
                locations = value;
                OnPropertyChanged(nameof(Locations));
            }
        }
    }
}

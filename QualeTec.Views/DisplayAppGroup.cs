using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CoreWpf.Annotations;

namespace QualeTec.Views
{
    /// <summary>
    /// The apps of one family as a list shows them, with the group filter chosen on the family
    /// tab. The collections holding these groups are updated in place, so bindings keep their
    /// items.
    /// </summary>
    public class DisplayAppGroup : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// The filter Backend puts first in every filter list; it keeps every app.
        /// </summary>
        private const string NoFilter = "<No Filter>";

        private string filter = NoFilter;

        #endregion Fields

        public DisplayAppGroup(string name)
        {
            Name = name;
            Apps = new ObservableCollection<App>();
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        public ObservableCollection<App> Apps { get; private set; }

        /// <summary>
        /// The group chosen on the family tab, one of the names Backend lists as its filters.
        /// </summary>
        public string Filter
        {
            get => filter;
            set
            {
                if (filter == value)
                {
                    return;
                }

                filter = value;
                OnPropertyChanged("Filter");
                OnPropertyChanged("FilteredApps");
            }
        }

        /// <summary>
        /// The apps whose comma separated Group names the filter; no filter, or "&lt;No
        /// Filter&gt;", keeps them all.
        /// </summary>
        public IEnumerable<App> FilteredApps
        {
            get
            {
                if (string.IsNullOrEmpty(Filter) || Filter == NoFilter)
                {
                    return Apps.ToList();
                }

                return Apps.Where(app => app.Group.Split(',').Select(name => name.Trim()).Contains(Filter)).ToList();
            }
        }

        /// <summary>
        /// The family name.
        /// </summary>
        public string Name { get; private set; }

        #endregion Properties

        #region Methods

        public static ObservableCollection<T> GetOrCreateCollection<T>(Dictionary<string, ObservableCollection<T>> dictionary, string key)
        {
            ObservableCollection<T> collection;
            if (!dictionary.TryGetValue(key, out collection))
            {
                collection = new ObservableCollection<T>();
                dictionary.Add(key, collection);
            }

            return collection;
        }

        /// <summary>
        /// Keeps one collection per family. A family without apps keeps its collection, emptied.
        /// </summary>
        public static void UpdateDictionary(Dictionary<string, ObservableCollection<DisplayAppGroup>> dictionary, IEnumerable<App> apps, Logic.Settings settings)
        {
            var families = apps.GroupBy(app => app.FamilyName).ToList();
            foreach (var family in families)
            {
                UpdateList(GetOrCreateCollection(dictionary, family.Key), family, settings);
            }

            foreach (var key in dictionary.Keys.Except(families.Select(family => family.Key)).ToList())
            {
                UpdateList(dictionary[key], Enumerable.Empty<App>(), settings);
            }
        }

        /// <summary>
        /// Keeps one group per family in the collection: groups of families that have no apps
        /// left are removed, new families get a group, and the groups kept get their apps updated
        /// in place.
        /// </summary>
        public static void UpdateList(ObservableCollection<DisplayAppGroup> collection, IEnumerable<App> apps, Logic.Settings settings)
        {
            var groups = new List<DisplayAppGroup>();
            foreach (var family in apps.GroupBy(app => app.FamilyName))
            {
                var group = collection.FirstOrDefault(g => g.Name == family.Key) ?? new DisplayAppGroup(family.Key);
                Backend.Update(family, group.Apps, null);
                groups.Add(group);
            }

            Backend.Update(groups, collection, group => group.Update());
        }

        /// <summary>
        /// Tells bindings that the filtered apps may have changed.
        /// </summary>
        public void Update()
        {
            OnPropertyChanged("FilteredApps");
        }

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Methods
    }
}

/*
 * Holds one selectable item with a display name, a numeric id and a nested collection of child
 * items of the same type. Setting the name, the selection flag or the child collection raises a
 * change notification so bound views refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ExportTool
{
    public class ChooseTable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached. With no subscribers, the null
        /// check skips the call.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string _name;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                this.OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// A plain auto-property, so changing the id raises no notification, unlike the other
        /// properties.
        /// </summary>
        public int CustomId { get; set; }

        private bool _isChoosed;

        public bool IsChoosed
        {
            get => _isChoosed;
            set
            {
                _isChoosed = value;
                this.OnPropertyChanged("IsChoosed");
            }
        }

        private ObservableCollection<ChooseTable> _columnInof;

        public ObservableCollection<ChooseTable> ColumnInof
        {
            get => _columnInof;
            set
            {
                _columnInof = value;
                this.OnPropertyChanged("ColumnInof");
            }
        }

        /// <summary>
        /// Starts unselected with an empty child collection, so callers can add children right away
        /// without a null check.
        /// </summary>
        public ChooseTable(int customId, string name)
        {
            IsChoosed = false;
            Name = name;
            CustomId = customId;
            ColumnInof = new ObservableCollection<ChooseTable>();
        }

    }
}

using System;
using System.ComponentModel;

namespace RalveLin
{
    /// <summary>
    /// Base for model objects that report changes of their properties through PropertyChanged.
    /// </summary>
    [Serializable]
    public abstract class Notifier : INotifyPropertyChanged
    {
        /// <summary>
        /// A change notice that also carries the value before and after the change, as the Name
        /// setter of DComponent raises it.
        /// </summary>
        public class OldNewPropertyChangedEventArgs : PropertyChangedEventArgs
        {
            public object OldProperty { get; }
            public object NewProperty { get; }

            public OldNewPropertyChangedEventArgs(string propertyName, object oldValue, object newValue)
                : base(propertyName)
            {
                OldProperty = oldValue;
                NewProperty = newValue;
            }
        }

        /// <summary>
        /// Listeners are not serialized, so a deserialized instance starts with none.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Raising is skipped when no listener is attached.
            this.PropertyChanged?.Invoke(this, e);
        }
    }
}

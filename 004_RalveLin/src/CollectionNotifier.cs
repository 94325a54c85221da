/*
 * Base for collections that raise collection-changed events, one per single item added or removed,
 * when a subclass calls the helpers after changing its contents.
 */
namespace RalveLin
{
    using System;
    using System.Collections.Specialized;

#pragma warning disable 0659
    [Serializable]
    public abstract class CollectionNotifier : System.Collections.Specialized.INotifyCollectionChanged
    {
        /// <summary>
        /// Subscribers are not serialized along with the collection.
        /// </summary>
        [field: System.NonSerialized]
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnItemRemoved(object item)
        {
            // Nothing is raised when no handler is attached.
            if (this.CollectionChanged != null)
            {
                this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
        }
        protected void OnItemAdded(object item)
        {
            if (this.CollectionChanged != null)
            {
                this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
            }
        }
    }
}

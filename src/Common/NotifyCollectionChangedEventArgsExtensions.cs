/*
 * Replays a collection change notification onto another list through three callbacks: insert,
 * remove-at and reset. Each action is turned into per-item removals and insertions at computed
 * indexes. When the event lacks an index the replay needs, it falls back to reset and reports
 * Reset, so the caller knows a full rebuild happened instead. ObjectExtensions.Apply invokes an
 * async delegate with a value.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;


namespace CalveVia.Client.Common
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class NotifyCollectionChangedEventArgsExtensions
    {
        /// <summary>
        /// The bool given to insert is true for Add and Replace and false for Move, so the receiver
        /// can tell a repositioned item from a new one. The return value is the action actually
        /// applied.
        /// </summary>
        public static NotifyCollectionChangedAction Apply(this NotifyCollectionChangedEventArgs self, Action<object, int, bool> insert, Action<object, int> removeAt, Action reset)
        {
            if (self == null)
            {
                throw new ArgumentNullException("self");
            }

            if (reset == null)
            {
                throw new ArgumentNullException("reset");
            }

            if (insert == null)
            {
                throw new ArgumentNullException("insert");
            }

            if (removeAt == null)
            {
                throw new ArgumentNullException("removeAt");
            }

            switch (self.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // A negative NewStartingIndex means the position is unknown, so only a reset
                    // can keep the target in sync.
                    if (self.NewStartingIndex >= 0)
                    {
                        for (int i = 0; i < self.NewItems.Count; ++i)
                        {
                            insert(self.NewItems[i], i + self.NewStartingIndex, true);
                        }
                        break;
                    }
                    else
                    {
                        reset();
                        return NotifyCollectionChangedAction.Reset;
                    }

                case NotifyCollectionChangedAction.Move:
                    if (self.NewStartingIndex >= 0 && self.OldStartingIndex >= 0)
                    {
                        for (int i = 0; i < self.OldItems.Count; ++i)
                        {
                            // Every removal uses the same OldStartingIndex because each removal
                            // shifts the following items down one place. For example, moving 2
                            // items from index 3 removes at index 3 twice.
                            removeAt(self.OldItems[i], self.OldStartingIndex);
                        }
                        int insertIndex = self.NewStartingIndex;
                        if (self.OldStartingIndex < self.NewStartingIndex)
                        {
                            // When moving forward, the target index is lowered by count - 1.
                            // Trace: old index 1, new index 4, 2 items gives insertIndex 3, so the
                            // items are inserted at 3 and 4.
                            insertIndex -= self.OldItems.Count - 1;
                        }
                        for (int j = 0; j < self.OldItems.Count; ++j)
                        {
                            insert(self.OldItems[j], insertIndex + j, false);
                        }
                        break;
                    }
                    else
                    {
                        reset();
                        return NotifyCollectionChangedAction.Reset;
                    }

                case NotifyCollectionChangedAction.Remove:
                    if (self.OldStartingIndex >= 0)
                    {
                        for (int i = 0; i < self.OldItems.Count; ++i)
                        {
                            removeAt(self.OldItems[i], self.OldStartingIndex);
                        }
                        break;
                    }
                    else
                    {
                        reset();
                        return NotifyCollectionChangedAction.Reset;
                    }

                case NotifyCollectionChangedAction.Replace:
                    // The pairwise replay needs equal old and new counts; any other shape falls
                    // back to reset.
                    if (self.OldStartingIndex >= 0 && self.OldItems.Count == self.NewItems.Count)
                    {
                        for (int i = 0; i < self.OldItems.Count; ++i)
                        {
                            // Removing and then inserting at the same index leaves every other
                            // item in place.
                            removeAt(self.OldItems[i], i + self.OldStartingIndex);
                            insert(self.NewItems[i], i + self.OldStartingIndex, true);
                        }
                        break;
                    }
                    else
                    {
                        reset();
                        return NotifyCollectionChangedAction.Reset;
                    }

                case NotifyCollectionChangedAction.Reset:
                    reset();
                    return NotifyCollectionChangedAction.Reset;
            }

            // Handled actions return their own value. An action matching no case falls through
            // here without calling any callback.
            return self.Action;
        }
    }

    public static class ObjectExtensions
    {
        public static void Apply<T>(this T self, Func<T, System.Threading.Tasks.Task> block) => block(self);
    }
}

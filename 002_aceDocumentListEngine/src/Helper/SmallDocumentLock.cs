using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// In-process lock per document id. A lock covers all its ids or none, so two callers that
    /// lock overlapping id sets cannot deadlock; the thread that holds an id may lock it again.
    /// </summary>
    internal sealed class SmallDocumentLock : IDisposable
    {
        /// <summary>
        /// Locked document ids and the managed thread id holding each.
        /// </summary>
        private static readonly Dictionary<Guid, int> _owners = new Dictionary<Guid, int>();

        private List<Guid> _lockedIds;

        private SmallDocumentLock(List<Guid> lockedIds)
        {
            _lockedIds = lockedIds;
        }

        /// <summary>
        /// Waits until no other thread holds any of the ids, then locks them all.
        /// </summary>
        public static IDisposable LockDocuments(params Guid[] documentIds)
        {
            return Acquire(documentIds, true);
        }

        public static IDisposable LockDocuments(IEnumerable<Guid> documentIds)
        {
            return Acquire(documentIds, true);
        }

        /// <summary>
        /// Locks the ids without waiting; throws DocumentLockedException when another thread of
        /// this process holds one of them.
        /// </summary>
        public static IDisposable TryLockDocuments(params Guid[] documentIds)
        {
            return Acquire(documentIds, false);
        }

        private static SmallDocumentLock Acquire(IEnumerable<Guid> documentIds, bool wait)
        {
            int me = Thread.CurrentThread.ManagedThreadId;
            List<Guid> ids = (documentIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();

            lock (_owners)
            {
                int owner;
                while (ids.Any(id => _owners.TryGetValue(id, out owner) && owner != me))
                {
                    if (!wait)
                    {
                        throw new DocumentLockedException();
                    }

                    Monitor.Wait(_owners);
                }

                // Ids this thread already holds stay with the outer lock and are released by it.
                List<Guid> taken = ids.Where(id => !_owners.ContainsKey(id)).ToList();
                taken.ForEach(id => _owners[id] = me);
                return new SmallDocumentLock(taken);
            }
        }

        public void Dispose()
        {
            lock (_owners)
            {
                if (_lockedIds != null)
                {
                    _lockedIds.ForEach(id => _owners.Remove(id));
                    _lockedIds = null;
                    Monitor.PulseAll(_owners);
                }
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Clarion.Framework.Core;
using System.Threading;
using System.Runtime.Serialization;

namespace Clarion.Framework
{
    /// <summary>
    /// A chunk collection that implements the functionality of the
    /// working memory of a CLARION agent. Working memory can hold a limited amount of
    /// chunks. See the working memory chapter of the Manual for further details.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public sealed class WorkingMemory : ICollection<ChunkTuple>
    {
        #region Private variables

        /// <summary>
        /// One lock guards wm. Callers that take the lock from UnboxedCollectionLocker must release
        /// it themselves. A thread may take the read lock again while it holds it.
        /// </summary>
        private ReaderWriterLockSlim _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        [DataMember(Name = "AgentID")]
        private Guid aID;

        [DataMember(Name = "ACSParameters")]
        private ActionCenteredSubsystem.ActionCenteredSubsystemParameters acsp;
        
        /// <summary>
        /// Contains the chunks paired with their time stamps and activation levels.
        /// </summary>
        [DataMember(Name = "WMChunks")]
        private HashSet<System.Tuple<Guid, long, double>> wm = new HashSet<System.Tuple<Guid, long, double>>();

        #endregion

        #region Methods

        internal WorkingMemory(Guid agentID, ActionCenteredSubsystem.ActionCenteredSubsystemParameters ACSpars)
        {
            aID = agentID;
            acsp = ACSpars;
        }

        /// <summary>
        /// Adds a new chunk-tuple (a chunk paired with its activation strength)
        /// to working memory.
        /// </summary>
        /// <param name="ch">A chunk-tuple (a chunk paired with its activation strength).</param>
        public void Add(ChunkTuple ch)
        {
            Add(ch.CHUNK.WorldID, ch.ACTIVATION, ch.TimeStamp);
        }

        /// <summary>
        /// Adds a new chunk as well as its activation level to working memory.
        /// </summary>
        /// <param name="ch">A chunk to be added to working memory.</param>
        /// <param name="activation">The chunk's activation strength.</param>
        public void Add(Chunk ch, double activation, long timeStamp = -1)
        {
            Add(ch.WorldID, activation, timeStamp);
        }

        internal void Add(Guid chID, double activation, long timeStamp = -1)
        {
            // A thread holding a read lock cannot upgrade to a write lock, so that read lock is
            // released and the call throws instead.
            if (_locker.IsReadLockHeld)
            {
                _locker.ExitReadLock();
                throw new InvalidOperationException("The working memory cannot be modified while it is being read");
            }

            _locker.EnterWriteLock();

            // A time stamp of -1 means the agent's last perception time is used. Entries with the
            // same ID but a different stamp or activation are separate tuples, so one chunk can
            // appear more than once.
            Tuple<Guid, long, double> toAdd = new Tuple<Guid, long,double>(chID,timeStamp==-1?World.GetAgent(aID).LastPerceptionAt:timeStamp,activation);

            // At or above capacity the entries with the smallest time stamp are evicted first; with
            // equal time stamps, whichever sorts first is dropped. An entry already held evicts
            // nothing.
            while (wm.Count >= acsp.WORKING_MEMORY_CAPACITY && !wm.Contains(toAdd))
            {
                wm.Remove(wm.OrderBy(t => t.Item2).First());
            }

            wm.Add(toAdd);

            _locker.ExitWriteLock();
        }

        /// <summary>
        /// Removes a chunk-tuple from working memory.
        /// </summary>
        /// <returns><c>true</c> if the item was successfully removed; <c>false</c> otherwise.</returns>
        /// <param name="ch">A chunk-tuple to be removed from working memory.</param>
        public bool Remove(ChunkTuple ch)
        {
            return Remove(ch.CHUNK.WorldID);
        }

        /// <summary>
        /// Attempts to remove a chunk from working memory by looking up the chunk by its world ID.
        /// </summary>
        /// <returns><c>true</c> if the item was removed; <c>false</c> otherwise.</returns>
        /// <param name="ch">The chunk to be removed.</param>
        public bool Remove(Chunk ch)
        {
            return Remove(ch.WorldID);
        }

        /// <summary>
        /// Attempts to remove a chunk from working memory by looking up the chunk by its world ID.
        /// </summary>
        /// <returns><c>true</c> if the item was removed; <c>false</c> otherwise.</returns>
        /// <param name="chID">The world ID of the chunk to be removed.</param>
        internal bool Remove(Guid chID)
        {
            if (_locker.IsReadLockHeld)
            {
                _locker.ExitReadLock();
                throw new InvalidOperationException("The working memory cannot be modified while it is being read");
            }

            _locker.EnterWriteLock();
            // Only the first entry with this ID is removed; other entries for the same chunk stay.
            var tar = wm.Where(i => i.Item1 == chID).FirstOrDefault();
            if (tar == null)
            {
                _locker.ExitWriteLock();
                return false;
            }
            else
            {
                var removeStat = wm.Remove(tar);
                _locker.ExitWriteLock();
                return removeStat;
            }
        }

        /// <summary>
        /// The set is copied to a list under the read lock, so enumeration runs without the lock
        /// and later changes are not seen.
        /// </summary>
        public IEnumerator<ChunkTuple> GetEnumerator()
        { 
            _locker.EnterReadLock();
            Enumerator e = new Enumerator(wm);
            _locker.ExitReadLock();
            return e; 
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            _locker.EnterReadLock();
            Enumerator e = new Enumerator(wm);
            _locker.ExitReadLock();
            return e;
        }

        /// <summary>
        /// Enumerates the chunk-tuples of working memory.
        /// </summary>
        private class Enumerator : IEnumerator<ChunkTuple>
        {
            IEnumerator<System.Tuple<Guid, long, double>> ids;
            ChunkTuple t = ChunkTuple.Empty;

            public Enumerator(HashSet<System.Tuple<Guid, long, double>> acts)
            {
                ids = acts.ToList().GetEnumerator();
            }

            public bool MoveNext()
            {
                if (ids.MoveNext())
                {
                    // The chunk is looked up in World on every step; a null chunk is possible if
                    // the ID is no longer a Chunk.
                    t = new ChunkTuple(World.GetWorldObject(ids.Current.Item1) as Chunk, ids.Current.Item3, ids.Current.Item2);
                    return true;
                }
                else
                {
                    t = ChunkTuple.Empty;
                    return false;
                }

            }

            public ChunkTuple Current
            {
                get { return t; }
            }

            object IEnumerator.Current
            {
                get { return t; }
            }

            public void Reset()
            {
                ids.Reset();
                t = ChunkTuple.Empty;
            }

            void IDisposable.Dispose() { }
        }

        /// <summary>
        /// Actions that the working memory can take.
        /// </summary>
        public enum RecognizedActions
        {
            RESET_ALL = 0,
            SET_RESET,
            RESET,
            SET
        }

        /// <summary>
        /// Removes all items from working memory.
        /// </summary>
        public void Clear()
        {
            if (_locker.IsReadLockHeld)
            {
                _locker.ExitReadLock();
                throw new InvalidOperationException("The working memory cannot be modified while it is being read");
            }

            _locker.EnterWriteLock();
                wm.Clear();
            _locker.ExitWriteLock();
        }

        /// <summary>
        /// Attempts to match the specified chunk-tuple.
        /// </summary>
        /// <returns><c>true</c> if the chunk-tuple was matched; <c>false</c> otherwise.</returns>
        /// <param name="ch">A chunk-tuple to be matched in working memory.</param>
        public bool Contains(ChunkTuple ch)
        {
            _locker.EnterReadLock();
            // Activation must match exactly, within double.Epsilon, as well as the ID.
            var tar = wm.Where(i => i.Item1 == ch.CHUNK.WorldID && Math.Abs(i.Item3 - ch.ACTIVATION) < double.Epsilon).Count();
            _locker.ExitReadLock();
            return tar > 0;
        }

        public bool Contains(Guid worldID)
        {
            _locker.EnterReadLock();
            var tar = wm.Where(i => i.Item1 == worldID).Count();
            _locker.ExitReadLock();
            return tar > 0;
        }

        /// <summary>
        /// Attempts to match the specified chunk.
        /// </summary>
        /// <returns><c>true</c> if the chunk was found in working memory; <c>false</c> otherwise.</returns>
        /// <param name="ch">A chunk to be searched for in working memory.</param>
        public bool Contains(Chunk ch)
        {
            return Contains(ch.WorldID);
        }

        public void CopyTo(ChunkTuple[] array, int arrayIndex)
        {
            // The nested enumerator takes and releases a read lock again inside this one, so the
            // lock allows recursion.
            _locker.EnterReadLock();
            try
            {
                int index = arrayIndex;
                foreach (ChunkTuple ch in this)
                {
                    array.SetValue(ch, index);
                    index++;
                }
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        /// <summary>
        /// The read lock is held across serialization so wm cannot change while it is written, and
        /// is released in CompleteSerialization.
        /// </summary>
        [OnSerializing()]
        private void PrepareSerialization(StreamingContext sc)
        {
            _locker.EnterReadLock();
        }

        [OnSerialized()]
        private void CompleteSerialization(StreamingContext sc)
        {
            _locker.ExitReadLock();
        }

        /// <summary>
        /// The lock is not serialized, so a deserialized instance gets a fresh one.
        /// </summary>
        [OnDeserialized()]
        private void CompleteDeserialization(StreamingContext sc)
        {
            _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the collection is read-only.
        /// </summary>
        /// <value><c>true</c> if the collection is read-only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// The number of chunk-tuples in working memory.
        /// </summary>
        /// <value>The Count.</value>
        public int Count
        {
            get 
            {
                _locker.EnterReadLock();
                int count = wm.Count;
                _locker.ExitReadLock();
                return count;
            }
        }

        /// <summary>
        /// Returns the live set, not a copy; hold UnboxedCollectionLocker while reading it.
        /// </summary>
        internal IEnumerable<System.Tuple<Guid, long, double>> UnboxedCollection
        {
            get { return wm; }
        }

        internal ReaderWriterLockSlim UnboxedCollectionLocker
        {
            get { return _locker; }
        }

        #endregion

        #region Operators

        /// <summary>
        /// Retrieves chunks by the specified timestamp.
        /// </summary>
        /// <param name="timeStamp">The timestamp.</param>
        /// <returns>The set of chunks that have this timestamp.</returns>
        public IEnumerable<ChunkTuple> this[long timeStamp]
        {
            get
            {
                _locker.EnterReadLock();
                // The query runs here, under the lock, and the caller enumerates its copy. It is
                // never null, so an unmatched stamp yields an empty sequence rather than the
                // exception.
                var result = wm.Where(i => i.Item2 == timeStamp).Select(i => new ChunkTuple(World.GetWorldObject(i.Item1) as Chunk,i.Item3,timeStamp)).ToList();
                _locker.ExitReadLock();
                if (result == null)
                    throw new ArgumentException("Chunks for the specified time stamp could not be found in working memory.");
                return result;
            }
        }

        /// <summary>
        /// Retrieves the activation level for a chunk with the specified world ID.
        /// </summary>
        /// <param name="worldID">The world ID of the chunk.</param>
        /// <returns>The activation level of the chunk</returns>
        public double this[Guid worldID]
        {
            get
            {
                _locker.EnterReadLock();
                // Returns the activation of the first matching entry when the chunk appears more
                // than once.
                var result = wm.Where(i => i.Item1.Equals(worldID)).FirstOrDefault();
                _locker.ExitReadLock();
                if (result != null)
                    return result.Item3;
                throw new ArgumentException("The chunk with the specified world ID could not be found in working memory.");
            }
        }

        /// <summary>
        /// Retrieves the activation level of a specified chunk.
        /// </summary>
        /// <param name="ch">A chunk.</param>
        /// <returns>The activation level of the specified chunk.</returns>
        public double this[Chunk ch]
        {
            get
            {
                return this[ch.WorldID];
            }
        }
        #endregion
    }
}

/*
 * Keeps visited thought ids with the most recent first, at index 0. Push moves an id to the front
 * and first removes its older copies, so each id appears at most once. When the list grows past
 * its cap, Push trims the oldest entries. Pop and Peek read the front entry. GetFirstAfter and
 * ThoughtIdAtIndex look further back, and AsList hands out a copy.
 */
using System;
using System.Collections.Generic;
using WelreLio.Core.Model;

namespace WelreLio.Client
{
    public class PastThoughtsList
    {

        private const int MAX_CAPACITY = 1000;
        private const int REMOVE_FACTOR = 25;

        private List<Guid> list;

        #region constructor 

        public PastThoughtsList()
        {
            list = new List<Guid>();
        }

        public bool Contains(Guid id)
        {
            return list.Contains(id);
        }
        #endregion

        /// <summary>
        /// Removes and returns the most recent past thought.
        /// </summary>
        public Guid? Pop()
        {
            if (list.Count > 0)
            {
                Guid val = list[0];
                list.RemoveAt(0);
                return val;
            }
            else
            {
                return null;
            }
            
        }

        /// <summary>
        /// Returns the entry just after the first one equal to after.Id, which is the next older
        /// thought. Returns null if after is absent or is the oldest entry.
        /// </summary>
        public Guid? GetFirstAfter(Thought after)
        {
            bool foundMatch = false;
            foreach( Guid guid in list )
            {
                if (foundMatch)
                {
                    return guid;
                }
                foundMatch = guid.Equals(after.Id);
            }
            return null;
        }

        /// <summary>
        /// return the most recent past thought, but does not remove it.
        /// </summary>
        public Guid? Peek()
        {
            if (list.Count > 0)
            {
                return list[0];
            }
            else
            {
                return null;
            }
            
        }

        public void Push(Guid id)
        {
            // An id that is already at the front is left where it is, and nothing is removed.
            if (id.Equals(Peek())) {
                return;
            }

            RemoveAll(id);

            list.Insert(0, id);
            // Past 1000 entries, the oldest 25 are dropped in one step, so 1001 entries become 976
            // and trimming is not needed on every push.
            if (list.Count > MAX_CAPACITY) {
                list.RemoveRange(list.Count - REMOVE_FACTOR, REMOVE_FACTOR);
            }

        }
        public void RemoveAll(Guid id)
        {
            Guid previousGuid = Guid.Empty;
            // Usually we don't want to keep duplicates.
            // For example, thought A->B->I->B is not a good past-thought stack - let's make it A->I->B
            for ( int i = 0; i < list.Count; i++ )
            {
                if (list[i].Equals(id))
                {
                    list.RemoveAt(i);
                    i--;
                    
                }
                else
                {
                    if (list[i].Equals(previousGuid)) {

                        list.RemoveAt(i);
                        i--;

                    }
                    previousGuid = list[i];

                }

            }
        }

        public List<Guid> AsList()
        {
            // Returns a copy, so callers cannot change the stored order.
            return new List<Guid>(list);
        }
        public int Count{ get {return list.Count;} }

        public Guid? ThoughtIdAtIndex(int index) {
            // An index at or past the end yields null instead of throwing.
            if (index >= list.Count) {
                return null;
            }
            return list[index];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.Client
{
    /// <summary>
    /// Back/forward history of thoughts. Index 0 is the newest entry, and PlaceInHistory is how far
    /// back from it the current thought sits.
    /// </summary>
    public class NavigationStack
    {

        private const int MAX_CAPACITY = 100;
        private const int REMOVE_FACTOR = 25;

        private List<Guid> stack;
        private BrainContext context;

        /// <summary>
        /// 0 is the current thought, 1+ will be historical, -1.. will be future thoughts
        /// </summary>
        private int PlaceInHistory { get; set; }

        #region constructor 

        public NavigationStack(BrainContext context)
        {
            this.context = context;
            stack = new List<Guid>();
            PlaceInHistory = 0;
        }

        #endregion

        /// <summary>
        /// returns the current thoughtId, or null if none.
        /// </summary>
        public Guid? Peek()
        {
            if (stack.Count > 0)
            {
                return stack[0];
            }
            else
            {
                return null;
            }
            
        }

        /// <summary>
        /// Also clears any future thoughts.
        /// </summary>
        public void Push(Guid thoughtId){
            // Re-pushing the newest entry is not a new step; it only returns the position to the
            // newest entry and keeps forward entries.
            if (thoughtId == Peek()) {
                PlaceInHistory = 0;
                return;
            }

            // Navigating somewhere new from a past position drops the forward branch, as a browser
            // does.
            RemoveFutureThoughts();

            stack.Insert(0, thoughtId);
            // Trims in batches rather than one at a time: at 101 entries the oldest 25 go, leaving
            // 76.
            if (stack.Count > MAX_CAPACITY) {
                stack.RemoveRange(stack.Count - REMOVE_FACTOR, REMOVE_FACTOR);
            }

        }

        
        /// <summary>
        /// Clears any future thoughts.
        /// </summary>
        
    
        private void RemoveFutureThoughts() {
            // At position 0 there are no forward entries to drop.
            if (PlaceInHistory == 0) {
                return;
            }


            // Forward entries occupy indexes 0 to PlaceInHistory - 1, so removing index 0 that
            // many times drops exactly those.
            for (int i=0; i < PlaceInHistory; i++){
                stack.RemoveAt(0);
            }

            PlaceInHistory = 0;
        }

        /// <summary>
        /// Before reporting, discards older entries that failed to load, are forgotten while
        /// forgotten ones are excluded, or are private while private ones are hidden. It stops at
        /// the first one that can be shown.
        /// </summary>
        public async Task<bool> CanGoBackAsync() {
            while( Count > PlaceInHistory + 1 )
            {
                Guid nextId = stack[PlaceInHistory + 1];
                ThoughtResponse resp = await context.GetThoughtAsync(nextId, false);
                if ( resp.HasErrors() || (context.IncludeForgottenThoughts == false && resp.Thought.ForgottenDateTime != null)
                    || (context.ShouldHidePrivateThoughts && resp.Thought.IsPrivate) ) {

                    // The removed entry is older than the current one, so the current index stays
                    // valid.
                    stack.Remove(nextId);
                } else {
                    break;
                }
            }
            return Count > PlaceInHistory + 1;
        }

        /// <summary>
        /// Checks forward entries the same way as going back.
        /// </summary>
        public async Task<bool> CanGoForwardAsync() {
            while (PlaceInHistory > 0 )
            {
                Guid nextId = stack[PlaceInHistory - 1];
                ThoughtResponse resp = await context.GetThoughtAsync(nextId, false);
                if ( resp.HasErrors() || (context.IncludeForgottenThoughts == false && resp.Thought.ForgottenDateTime != null)
                    || (context.ShouldHidePrivateThoughts && resp.Thought.IsPrivate) ) {

                    stack.Remove(nextId);
                    // Removing an entry in front of the current one shifts it one place toward the
                    // front, so the position follows it.
                    PlaceInHistory--;
                } else {
                    break;
                }
            }

            return Count > 1 && PlaceInHistory > 0;
        }
        
        /// <summary>
        /// Positive delta moves back, negative moves forward; the result is clamped to the list. On
        /// an empty list it ends at -1.
        /// </summary>
        public void MovePlaceInHistory(int delta) {

            PlaceInHistory += delta;
            if (PlaceInHistory < 0) {
                PlaceInHistory = 0;
                return;
            }
            if (PlaceInHistory >= stack.Count ) {
                PlaceInHistory = stack.Count - 1;
            }

        }

        /// <summary>
        /// Throws when the list is empty.
        /// </summary>
        public Guid ThoughtIdAtPlaceInHistory { get {return stack[PlaceInHistory];} }
        /// <summary>
        /// Cound of how many records are in our past/present history. 
        /// Note: This is not how many future thoughts there are; we may or may not check that they're still valid if we use this number
        /// To find out how many future thoughts there are, subtract PlaceInHistory from Count.
        /// </summary>
        /// <returns></returns>
        public int Count { get {return stack.Count;} }


        /// <summary>
        /// Returns the live list, so changes made through it affect this history.
        /// </summary>
        public List<Guid> AsList()
        {
            return stack;
        }
    }
}

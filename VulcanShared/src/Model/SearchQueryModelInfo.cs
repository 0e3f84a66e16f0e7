/*
 * Models one search term and its filter prefix, compared by value: two instances match when the
 * Id, the DisplayText ignoring case, FilterPrefix and the exact FilterPrefixString all agree.
 */
using System;
using WelreLio.Core.Model;

namespace VulcanShared.Model {
    public sealed class SearchQueryModelInfo : IEquatable<SearchQueryModelInfo> {

        /// <summary>
        /// Each new instance gets a fresh Guid, so two terms built separately with the same text
        /// are unequal unless the Id is copied.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string DisplayText { get; init; } = string.Empty;
        public string FilterPrefixString { get; set; }
        public SearchFilterPrefix FilterPrefix { get; init; }

        /// <summary>
        /// For example, a prefix string of "-tag" marks the term as an exclusion.
        /// </summary>
        public bool IsExclusion => this.FilterPrefixString.StartsWith("-");

        public bool Equals(SearchQueryModelInfo other) {
            if(other is null) {
                return false;
            }

            if(ReferenceEquals(this, other)) {
                return true;
            }

            return this.Id == other.Id &&
                string.Equals(this.DisplayText, other.DisplayText, StringComparison.InvariantCultureIgnoreCase) &&
                this.FilterPrefix == other.FilterPrefix &&
                this.FilterPrefixString == other.FilterPrefixString;
        }

        public override bool Equals(object obj) => this.Equals(obj as SearchQueryModelInfo);

        /// <summary>
        /// Equal instances still hash alike because FilterPrefixString is left out and DisplayText
        /// is hashed ignoring case.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(this.Id, StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.DisplayText), this.FilterPrefix);

        /// <summary>
        /// Object.Equals counts two nulls as equal and one null as unequal before it calls the
        /// typed Equals.
        /// </summary>
        public static bool operator ==(SearchQueryModelInfo a, SearchQueryModelInfo b) => Object.Equals(a, b);

        public static bool operator !=(SearchQueryModelInfo a, SearchQueryModelInfo b) => !Object.Equals(a, b); 
    }
}

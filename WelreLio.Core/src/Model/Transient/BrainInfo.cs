/*
 * Summarizes one brain for JSON serialization, copying its name, home thought, thumbnail date and
 * visibility from a BrainSettings object onto an id supplied separately.
 */
using Newtonsoft.Json;

using System;

namespace WelreLio.Core.Model.Transient
{
    /// <summary>
    /// Brain information. This is mainly used by the list of Brains.
    /// </summary>
    public sealed class BrainInfo
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("HomeThoughtId")]
        public Guid HomeThoughtId { get; set; }

        [JsonProperty("ThumbnailDate")]
        public DateTime ThumbnailDate { get; set; }

        [JsonProperty("BrainVisibility")]
        public BrainVisibility BrainVisibility { get; set; }

        public void UpdateFromSettings(BrainSettings brainSettings)
        {
            // Null settings leave every copied property untouched, so FromSettings then returns an
            // info with only Id set and the rest at their defaults.
            if(brainSettings == null)
            {
                return;
            }

            Name = brainSettings.BrainName;
            HomeThoughtId = brainSettings.HomeThoughtId;
            ThumbnailDate = brainSettings.ThumbnailDate;
            BrainVisibility = brainSettings.BrainVisibility;
        }

        public static BrainInfo FromSettings(Guid brainId, BrainSettings brainSettings)
        {
            // Id comes from the caller, because UpdateFromSettings never assigns it.
            var info = new BrainInfo() { Id = brainId };
            info.UpdateFromSettings(brainSettings);
            return info;
        }
    }
}

/*
 * Plain data holder for one message-of-the-day entry, with the update time kept as a string.
 */
using System;

namespace WelreLio.Core.Model.Api
{
    public class MotdMessageInfo
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Body { get; set; }

        public MotdType Type { get; set; }

        public MotdDestination Destination { get; set; }

        public string UpdatedAt { get; set; }
    }
}

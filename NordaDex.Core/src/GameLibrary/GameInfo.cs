/*
 * Mutable record of one game's metadata, install state and play statistics. BaseLibrary caches
 * lists of these, fills a null Status from Installed, increments PlayCount and stamps LastActivity
 * on launch, and copies them through a JSON round trip before returning them.
 */
using System;
using System.Collections.Generic;

namespace NordaDex.Core.GameLibrary
{
    public class GameInfo
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public string LibraryName { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public DateTime? ReleaseDate { get; set; }

        public int? Ratings { get; set; }

        public List<string> Platforms { get; set; }

        public List<string> Developers { get; set; }

        public List<string> Genres { get; set; }

        public string Icon { get; set; }

        public List<string> Images { get; set; }

        public string BackgroundImage { get; set; }

        public bool Installed { get; set; }

        public long? Playtime { get; set; }

        public int PlayCount { get; set; }

        public DateTime? LastActivity { get; set; }

        public bool Owned { get; set; }

        public GameStatusType? Status { get; set; }
    }
}

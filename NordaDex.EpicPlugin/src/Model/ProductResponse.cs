/*
 * Holds a product's name and its pages as read from JSON. Each page's data splits into about, hero
 * and meta sections, with image addresses kept as plain strings.
 */
using System;
using System.Collections.Generic;

namespace NordaDex.EpicPlugin.Model
{
    public class ProductResponse
    {
        public string productName;
        public List<Page> pages;

        public class PageData
        {
            public About about;
            public Hero hero;
            public Meta meta;

            public class About
            {
                public string developerAttribution;
                public string publisherAttribution;
                public string description;
                public string title;
                public Image image;
            }

            public class Hero
            {
                public string portraitBackgroundImageUrl;
                public string backgroundImageUrl;
            }

            public class Meta
            {
                /// <summary>
                /// This is not nullable, so a reply without a date leaves DateTime.MinValue here.
                /// </summary>
                public DateTime releaseDate;
                public List<string> developer;
                public List<string> platform;
                public List<string> tags;
            }

            public class Image
            {
                public string src;
            }
        }

        public class Page
        {
            /// <summary>
            /// Named to match its JSON key exactly.
            /// </summary>
            public List<string> _images_;
            public PageData data;
            /// <summary>
            /// Typed as object so any JSON value that appears is kept without a fixed shape.
            /// </summary>
            public object type;
        }
    }
}

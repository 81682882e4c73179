using System.Collections.Generic;

namespace KaleidescapeMediaInterface
{ 
    // Details about content. Returned from the GET_CONTENT_DETAILS command.
    public class ContentDetails
    {
        public string Content_handle { get; set; } // Unique content handle.
        public string Title { get; set; } // Title of the content.
        public string Cover_URL { get; set; } // URL of cover image.
        public string HiRes_Cover_URL { get; set; } // URL for hi-def cover image (~540X810).
        public string Rating { get; set; } // Rating of content (for example, G, PG-13, TV-Y7). Blank if not rated.
        public string Rating_reason { get; set; } // Rating reason if available (for example, "Crude Themes, Brief Nudity, Language"). Blank if not available.
        public string Year { get; set; } // Release date of title. Blank if not available.
        public string Running_time { get; set; } // Running time of title. Blank if not available.
        public string Actors { get; set; } // List of actors separated by '\r' Blank if not available.
        public string Director { get; set; } // Name of director. Blank if not available.
        public List<string> Directors { get; set; } // List of directors.
        public string Genre { get; set; } // Name of genre. Blank if not available.
        /// <summary>
        /// Filled by splitting the reply field on '\r', so an empty field gives a one-item list
        /// holding "".
        /// </summary>
        public List<string> Genres { get; set; } // Name of genres. Blank if not available.
        public string Synopsis { get; set; } // Synopsis of content. Blank if not available.
        public string Color_description { get; set; } // Color description. Blank if not available.
        public string Country { get; set; } // Country of origin of content. Blank if not available.
        public string Aspect_ratio { get; set; } // Aspect ratio. Blank if not available.
        public string Disc_location { get; set; } // Disc location.
        /// <summary>
        /// Only Title and Year start out non-null; every other field stays null until a
        /// CONTENT_DETAILS line fills it.
        /// </summary>
        public ContentDetails()
        {
            Title = "";
            Year = "";
        }
    }
}

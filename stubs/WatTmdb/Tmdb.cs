// Stand-in for the WatTmdb TMDb client library, which NuGet does not serve; TMDb's server can't be
// reached here. It answers the calls the plug-in makes from a local catalogue of movies in TMDb's
// JSON shape: the file named by the environment variable TMDB_CATALOG, else tmdb.json beside this
// assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace WatTmdb.V3
{
    public class Tmdb
    {
        private string catalogFile;

        public Tmdb(string apiKey)
        {
            catalogFile = Environment.GetEnvironmentVariable("TMDB_CATALOG");
            if (string.IsNullOrEmpty(catalogFile))
            {
                catalogFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Tmdb).Assembly.CodeBase).LocalPath), "tmdb.json");
            }
        }

        private List<TmdbMovie> catalog()
        {
            return JsonConvert.DeserializeObject<List<TmdbMovie>>(File.ReadAllText(catalogFile));
        }

        /// <summary>
        /// The movies whose title contains the query, without regard to case, and, given a year above
        /// 0, that were released that year. There is a single page.
        /// </summary>
        public TmdbMovieSearch SearchMovie(string query, int page, string language, bool includeAdult, int? year)
        {
            var search = new TmdbMovieSearch();
            search.results = catalog().Where(m => m.title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 &&
                (year == null || year <= 0 || (m.release_date ?? "").StartsWith(year + "-"))).ToList();
            return search;
        }

        public TmdbMovie GetMovieInfo(int id)
        {
            return catalog().FirstOrDefault(m => m.id == id);
        }

        public TmdbMovie GetMovieByIMDB(string imdbId)
        {
            return catalog().FirstOrDefault(m => m.imdb_id == imdbId);
        }

        /// <summary>
        /// The image base URL is the catalogue's folder as a file URL, so that base_url + size +
        /// poster_path names an image file there.
        /// </summary>
        public TmdbConfiguration GetConfiguration()
        {
            var config = new TmdbConfiguration();
            config.images = new TmdbConfigurationImages();
            config.images.base_url = new Uri(Path.GetDirectoryName(Path.GetFullPath(catalogFile)) + "/").AbsoluteUri;
            return config;
        }
    }

    public class TmdbMovieSearch
    {
        public List<TmdbMovie> results { get; set; }
    }

    public class TmdbMovie
    {
        public int id { get; set; }
        public string imdb_id { get; set; }
        public string title { get; set; }
        public string tagline { get; set; }
        public string overview { get; set; }
        public string homepage { get; set; }
        public string release_date { get; set; }
        public int vote_count { get; set; }
        public double vote_average { get; set; }
        public string poster_path { get; set; }
        public string backdrop_path { get; set; }
        public List<ProductionCompany> production_companies { get; set; }
    }

    public class ProductionCompany
    {
        public string name { get; set; }
    }

    public class TmdbConfiguration
    {
        public TmdbConfigurationImages images { get; set; }
    }

    public class TmdbConfigurationImages
    {
        public string base_url { get; set; }
    }
}

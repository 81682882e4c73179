/*
 * Named values for the numeric fields in the player's replies: power, zone, readiness, screen,
 * popup, dialog, screen saver and play mode.
 */
namespace KaleidescapeMediaInterface
{
    // Values of the reply fields, as the player's control protocol numbers them.
    public enum powerstate
    {
        off = 0,
        powered_on = 1
    }

    public enum zonestate
    {
        disabled = 0,
        available = 1
    }

    public enum systemreadinessstate
    {
        ready = 0,
        becoming_ready = 1,
        idle = 2
    }

    public enum screen
    {
        unknown = 0,
        movie_list = 1,
        movie_collections = 2,
        movie_covers = 3,
        parental_control = 4,
        playing_a_movie = 7,
        system_status = 8,
        music_list = 9,
        music_covers = 10,
        music_collections = 11,
        music_now_playing = 12,
        vault_summary = 14,
        system_settings = 15,
        movie_store = 16,
        paired_unit_lobby = 17
    }

    public enum popup
    {
        none = 0,
        details = 1,
        movie_status = 2,
        movie_not_status = 3
    }

    public enum dialog
    {
        none = 0,
        menu = 1,
        passcode = 2,
        question = 3,
        information = 4,
        warning = 5,
        error = 6,
        preplay = 7,
        warranty = 8,
        keyboard = 9,
        ip_config = 10
    }

    public enum saver
    {
        inactive = 0,
        active = 1
    }

    public enum playmode
    {
        stopped = 0,
        paused = 1,
        playing = 2,
        forward_scan = 4,
        reverse_scan = 6
    }
}

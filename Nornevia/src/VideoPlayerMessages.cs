/*
 * Declares video player command messages as subclasses of VideoPlayerMessage; most carry no data,
 * and only the speed message holds a value, Speed.
 */
namespace Nornevia;

public class VideoPlayerMessage_Play : VideoPlayerMessage
{
}

public class VideoPlayerMessage_Pause : VideoPlayerMessage
{
}

public class VideoPlayerMessage_TogglePlayPause : VideoPlayerMessage
{
}

public class VideoPlayerMessage_Continue : VideoPlayerMessage
{
}

public class VideoPlayerMessage_SetSpeed : VideoPlayerMessage
{
    public double Speed { get; set; }
}

public class VideoPlayerMessage_ExitLoop : VideoPlayerMessage
{
}

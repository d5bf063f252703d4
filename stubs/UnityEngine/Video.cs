// Stand-in for the Unity engine: UnityEngine.Video (no decoder: frames advance with time).
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }

    public class VideoPlayer : Behaviour
    {
    }
}

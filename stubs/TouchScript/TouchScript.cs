// Stand-in for the TouchScript plug-in: SmartCameraScript imports TouchScript.Gestures and uses
// nothing from it (its gestures come from TouchKit), so the namespace only has to exist.
namespace TouchScript.Gestures
{
    internal static class TouchScriptGesturesNamespace { }
}

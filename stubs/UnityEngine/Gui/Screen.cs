// Stand-in for UnityEngine's Screen (the engine can't be had here): the size the host sets through StandIn.Gui.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => StandIn.Gui.screenWidth;
        public static int height => StandIn.Gui.screenHeight;
    }
}

// Stand-in for R2API's CommandHelper (R2API can't be had here): adds the calling assembly's [ConCommand] methods to the game's console.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace R2API.Utils
{
    public static class CommandHelper
    {
        /// <summary>Adds the calling assembly's [ConCommand] methods to the console; the stand-in's catalog is ready at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddToConsoleWhenReady()
        {
            RoR2.Console.RegisterCommands(Assembly.GetCallingAssembly());
        }
    }
}

/*
 * Creates the game, runs its loop until exit, then disposes it.
 */
using System;

namespace MegaTetris
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using(var game = new Game1())
                game.Run();
        }
    }
}

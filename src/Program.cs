/*
 * Entry point: runs the game loop and disposes the game when it exits.
 */
namespace XNA4SaveStateMode
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}

// Stand-in for the Rewired input library inside the game: whether the game reads the keyboard
// and the mouse.
namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady { get; set; }
        public static ControllerHelper controllers { get; } = new ControllerHelper();

        public sealed class ControllerHelper
        {
            public Controller Keyboard { get; } = new Controller();
            public Controller Mouse { get; } = new Controller();
        }
    }

    public class Controller
    {
        public bool enabled { get; set; } = true;
    }
}

/*
 * Exposes the console as a UserControl for a host to place.
 */
using System.Windows.Forms;

namespace PowerGui.AddOn.Interfaces
{
    public interface IConsole
    {
        UserControl Control { get; }
    }
}

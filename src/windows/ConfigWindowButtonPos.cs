/*
 * Pairs a Button with the start and end values of its position.
 */
using System.Windows.Controls;

namespace MiriDor.windows
{
    public class ConfigWindowButtonPos
    {
        public Button Button { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
    }

}

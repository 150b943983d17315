/*
 * Pairs a text with an integer value, both freely settable.
 */
namespace Quadania.Client.NewTray.Models
{
    public class ValueItem
    {
        public string Text { get; set; }
        public int Value { get; set; }
    }
}

/*
 * Binding converter derived from BooleanConverter<bool>, built with false then true as its two
 * constructor values.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Quadania.Client.NewTray.Converters
{
    [DebuggerStepThrough]
    [ExcludeFromCodeCoverage]
    public class InvertBooleanConverter : BooleanConverter<bool>
    {
        public InvertBooleanConverter()
            : base(false, true)
        {}
    }
}

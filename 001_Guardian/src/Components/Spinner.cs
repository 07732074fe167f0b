/*
 * Adds nothing to Control; everything it shows comes from its template.
 */
using System.Windows;
using System.Windows.Controls;

namespace Guardian.Components
{
    public class Spinner : Control
    {
    }
}

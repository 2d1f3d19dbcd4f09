// Stand-in for the namespace of the Blend SDK's System.Windows.Interactivity (no registry serves it).
// The tool only names it in a using directive (MeasurementDeviceViewModel.cs) and uses none of its
// types, so the empty namespace is all there is; the tool compiles this file in.
namespace System.Windows.Interactivity
{
}

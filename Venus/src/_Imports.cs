/*
 * Declares an empty class whose Execute method does nothing.
 */
namespace Venus;

using static global::Microsoft.AspNetCore.Components.Web.RenderMode;

public class _Imports
{
	protected void Execute() {	}
}

using Microsoft.AspNetCore.Components;

namespace Venus.Demo;

public partial class CompactButtonDemo : ComponentBase
{
}

/*
 * Message origins; Unknown is the zero default.
 */
namespace VulcanShared.Services;

public enum CircuitMessageSource
{
    Unknown,
    MainWindow,
    ContentView,
    E2ETest
}

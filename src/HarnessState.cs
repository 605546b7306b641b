/*
 * Public set of six harness states, Created through Abandoned.
 */
namespace Kiln.TestKit;

public enum HarnessState
{
    Created, Starting, Running, Stopped, Disposed, Abandoned,
}

/*
 * Holds a prompt's title, message and action labels, and exposes a Task that completes with the
 * first Result assigned, so a caller can await the chosen action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelreLio.Core
{
  public sealed class Alert
  {
    private readonly TaskCompletionSource<string> taskCompletionSource = new();

    public string Title { get; set; }
    public string Message { get; set; }
    public List<string> Actions { get; set; }
    private string result;
    public string Result
    {
      get => result;
      set
      {
        result = value;
        // TrySetResult completes the Task only once; later assignments change Result but not the
        // awaited value.
        taskCompletionSource.TrySetResult( value );
      }
    }
    public Task<string> Task => taskCompletionSource.Task;

    public Alert( string title, string message, params string[] actions )
    {
      Title = title;
      Message = message;
      Actions = actions.ToList();
    }
  }
}

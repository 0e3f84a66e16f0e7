/*
 * One reported integrity problem: short and long text, the entity it concerns, and two slots for
 * repair actions.
 */
using WelreLio.Core.Model;

namespace WelreLio.Client.DataIntegrity;

public sealed class DataIntegrityIssue
{
  public string ShortDescription { get; set; }

  public string LongDescription { get; set; }

  public SyncEntityBase Entity { get; set; }

  public DataIntegrityTaskAction Action { get; set; }

  public DataIntegrityTaskAction Action2 { get; set; }
}

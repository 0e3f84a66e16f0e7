/*
 * Base for checks that the runner calls once per scan, given only the shared run context.
 */
namespace WelreLio.Client.DataIntegrity;

public abstract class BrainDataIntegrityTask
{
  public abstract Task ProcessAsync(DataIntegrityRunContext runContext);
}

/*
 * Extends the core settings with two mobile values stored under string keys: the id of the last
 * opened brain and an app-just-started flag. InitializeAsync runs the base initialization first.
 * It then gives both keys defaults, an empty Guid and false, over one shared connection. The
 * properties read through GetValue and write through UpdateValue.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Client.Data;
namespace WelreLio.Client;

public class MobileSettings : CoreSettings
{
    static readonly string Mobile_LastOpenBrainId = "mobile.lastopenbrainid";
    static readonly string Mobile_AppJustStarted = "mobile.appjuststarted";


    // CONSTRUCTOR

    public MobileSettings(IClientDataConnectionManager clientDataConnectionManager) : base(clientDataConnectionManager)
    {
    }

    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        
        // The connection is disposed when the method returns, after both seeding calls have
        // finished.
        await using ClientDataConnection conn = clientDataConnectionManager.GetConnection();
        await Task.WhenAll([
            this.InitNonNullableValueAsync(conn, Mobile_LastOpenBrainId, Guid.Empty),
            this.InitNonNullableValueAsync(conn, Mobile_AppJustStarted, false)
        ]);
    }

    public Guid LastOpenBrainId
    {
        get => GetValue<Guid>(Mobile_LastOpenBrainId);
        // Unlike AppJustStarted, this writes even when the new value equals the stored one.
        set => UpdateValue(Mobile_LastOpenBrainId, value, true);
    }
    public bool AppJustStarted
    {
        get => GetValue<Boolean>(Mobile_AppJustStarted);
        set
        {
            if (value == AppJustStarted) {

                return; // Don't mark as needing sync if they're the same
            }
                UpdateValue(Mobile_AppJustStarted, value, true);


        }
    }
}

/*
 * Adds a Help menu command, available only when IsDeku is true, that reveals Output.log inside the
 * application's logs directory. If the path resolver or the file opener cannot be obtained, it
 * returns quietly.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Client;
using VulcanShared.Services;

namespace Deku.Services.Commands.MainMenu.Help;

public class OpenLogDirectoryCommand : VulcanCommandBaseAsync
{
	static OpenLogDirectoryCommand()
	{
		Ids[typeof(OpenLogDirectoryCommand)] = "MainMenu.Help.OpenLogDirectory";
	}

	public OpenLogDirectoryCommand(VulcanInteractionManager interactionManager)
		: base(interactionManager)
	{
	}

	public override bool IsVisible()
	{
		return IsDeku;
	}

	public override bool CanExecute()
	{
		return IsDeku;
	}

	protected override async Task ExecuteAsync()
	{
		var filePathResolver = InteractionManager.DependencyResolver.Resolve<ApplicationFilePathResolver>();
		if (filePathResolver == null)
			return;

		var logDirectory = filePathResolver.ResolveLogsDirectory();
		// Creates the logs directory if it is absent, so the folder exists even before any log has
		// been written. It does nothing when the directory is already there.
		Directory.CreateDirectory(logDirectory);

		var fileOpener = InteractionManager.ServiceProvider.GetService<IFileOpener>();
		if (fileOpener == null)
			return;

		// Passes the file's path rather than the folder's, so the opener is asked to show that
		// file inside its folder.
		var outputLog = Path.Combine(logDirectory, "Output.log");
		await fileOpener.ShowFileInFolderAsync(outputLog);
	}
}

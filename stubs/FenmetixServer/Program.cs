// Stand-in for the Fenmetix API, web app and upload bucket: entry point.
FenmetixServer.StandInServer.Create(args).Run();

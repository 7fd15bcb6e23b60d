// Stand-in for the launcher's API server: starts it on the address given with --urls.
LauncherApi.LauncherApiServer.Create(args).Run();

// Stand-in: starts the local DateRail calendar server + GalvoVel sign-in stand-in (see StubServer.cs).
DateRail.Stubs.StubServer.Create(args).Run();

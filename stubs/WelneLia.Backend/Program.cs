// Stand-in for the hosted game backend: starts it on loopback (http://127.0.0.1:54321 unless --urls says otherwise).
WelneLia.Backend.Backend.Create(args).Run();

// Starts the stand-in for a Prinodor outlet: dotnet run --project stubs/Outlet -- PORT [--https] [USER PASSWORD]
using System;
using System.Linq;
using Microsoft.Extensions.Hosting;
using Outlet;

bool https = args.Contains("--https");
string[] rest = args.Where(a => a != "--https").ToArray();
OutletDevice outlet = rest.Length >= 3
    ? OutletDevice.Start(int.Parse(rest[0]), https, rest[1], rest[2])
    : OutletDevice.Start(int.Parse(rest[0]), https);
Console.WriteLine($"Prinodor outlet stand-in on {(https ? "https" : "http")}://127.0.0.1:{rest[0]}/xml");
outlet.Server.WaitForShutdown();

// Starts the PLC stand-in: dotnet run --project stubs/PlcSimulator -- <description.json> <ip:port>
using System;
using System.Net;
using System.Threading;
using Stubs.PlcSimulator;

var description = PlcDescription.Load(args[0]);
using var plc = new SimulatedPlc(description, IPEndPoint.Parse(args[1]));
Console.WriteLine($"PLC stand-in {description.Name} listening on {plc.Start()}; stop it with Ctrl+C");
Thread.Sleep(Timeout.Infinite);

/*
 * A STAND-IN for the remote-control engine, not the real one: the engine is a host program that is
 * not rebuilt here. It starts, says so, and stays running until it is stopped, which is all that
 * RemoteRuntime asks of it. Copy remote-engine.exe into the agent's data folder and give the
 * stand-in CRM its path with --engine, so the binding answer carries its SHA-256.
 */
using System;
using System.Threading;

namespace RemoteEngine {
    public static class Program {
        public static void Main() {
            Console.WriteLine("remote-engine stand-in running; stop it to end the session");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Stand-in for Project Server's eventing service (a host program, not rebuilt): creates the cube
// event handler and raises one CubeAdmin event on it, as the service does when a cube is built.
//   Microsoft.Office.Project.Server.Eventing.exe <CubeBuilding|CubeProcessed> <instance> <database>
// Its config, Microsoft.Office.Project.Server.Eventing.exe.config, holds the handler's settings.
using System;
using Microsoft.EPM.Events.CubeEvent;
using Microsoft.Office.Project.Server.Events;
using Microsoft.Office.Project.Server.Library;

static class Program
{
    static int Main(String[] args)
    {
        if (args.Length == 3 && args[0] == "CubeBuilding")
        {
            new CubeAdminEventHandler().OnCubeBuilding(new PSContextInfo(Guid.NewGuid()), new CubeAdminPreCubeBuildEventArgs(args[1], args[2]));
            return 0;
        }
        if (args.Length == 3 && args[0] == "CubeProcessed")
        {
            new CubeAdminEventHandler().OnCubeProcessed(new PSContextInfo(Guid.NewGuid()), new CubeAdminPostCubeProcessEventArgs(args[1], args[2]));
            return 0;
        }
        Console.Error.WriteLine("usage: Microsoft.Office.Project.Server.Eventing.exe <CubeBuilding|CubeProcessed> <instance> <database>");
        return 1;
    }
}

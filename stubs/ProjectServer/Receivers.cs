// Stand-in for Project Server's event receivers (not served by any registry): the CubeAdmin
// receiver that the cube event handler derives from and its event arguments, called members only.
// The eventing service stand-in (stubs/Eventing) creates the handler and calls these methods.
using System;
using Microsoft.Office.Project.Server.Library;

namespace Microsoft.Office.Project.Server.Events
{
    /// <summary>
    /// Base of the handlers of the CubeAdmin events; the eventing service calls the overrides.
    /// </summary>
    public class CubeAdminEventReceiver
    {
        /// <summary>
        /// Called before the cube is built.
        /// </summary>
        public virtual void OnCubeBuilding(PSContextInfo contextInfo, CubeAdminPreCubeBuildEventArgs e)
        {
        }

        /// <summary>
        /// Called after the cube is processed.
        /// </summary>
        public virtual void OnCubeProcessed(PSContextInfo contextInfo, CubeAdminPostCubeProcessEventArgs e)
        {
        }
    }

    /// <summary>
    /// The Analysis Services instance and database of a CubeAdmin event.
    /// </summary>
    public class CubeAdminEventArgs : EventArgs
    {
        private String serverName;
        private String dbName;

        public CubeAdminEventArgs(String serverName, String dbName)
        {
            this.serverName = serverName;
            this.dbName = dbName;
        }

        public String ServerName
        {
            get { return serverName; }
        }

        public String DbName
        {
            get { return dbName; }
        }
    }

    public class CubeAdminPreCubeBuildEventArgs : CubeAdminEventArgs
    {
        public CubeAdminPreCubeBuildEventArgs(String serverName, String dbName) : base(serverName, dbName)
        {
        }
    }

    public class CubeAdminPostCubeProcessEventArgs : CubeAdminEventArgs
    {
        public CubeAdminPostCubeProcessEventArgs(String serverName, String dbName) : base(serverName, dbName)
        {
        }
    }
}

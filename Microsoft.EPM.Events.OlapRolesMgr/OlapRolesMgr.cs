using System;
using Microsoft.AnalysisServices;

namespace Microsoft.EPM.Events
{
    class OlapRolesMgr
    {
        /// <summary>
        /// number of roles found in the OLAP DB
        /// </summary>
        public int CountOfRoles
        {
            // This is set by SaveToFile to the number of roles written, which excludes the default
            // data role.
            set { this.nbOfRoles = value; }
            get { return this.nbOfRoles; }
        }
        /// <summary>
        /// Role for default data that we do not store
        /// </summary>
        private string CSTOLAPDefaultDataRole = "ProjectServerViewOlapDataRole";

        /// <summary>
        /// Backslashes are replaced so a named instance gives a flat file name. For example,
        /// instance "SRV\INST" and database "Cube" give "SRV_INST__Cube". SaveToFile and
        /// ReadFromFile must use the same inputs to meet on one file.
        /// </summary>
        private string ComputeFileName(string ASinstanceName, string ASDbName)
        {
            return ASinstanceName.Replace(@"\", "_") + "__" + ASDbName;
        }


        /// <summary>
        /// number of roles collected
        /// </summary>
        private int nbOfRoles = 0;
        // constructor
        public OlapRolesMgr()
        {
        }

        /// <summary>
        /// This maps the enum text written by SaveToFile back to the value. Any unrecognised text,
        /// including null, falls back to None, so an unknown value grants no read access rather
        /// than throwing.
        /// </summary>
        private ReadAccess toReadAccess(string str)
        {
            switch (str)
            {
                case "None":
                    return ReadAccess.None;
                case "Allowed":
                    return ReadAccess.Allowed;
            }

            return ReadAccess.None;
        }
        /// <summary>
        /// Same rule as toReadAccess: anything other than "None" or "Allowed" becomes
        /// WriteAccess.None.
        /// </summary>
        private WriteAccess toWriteAccess(string str)
        {
            switch (str)
            {
                case "None":
                    return WriteAccess.None;
                case "Allowed":
                    return WriteAccess.Allowed;
            }

            return WriteAccess.None;
        }
        /// <summary>
        /// Basic is the only extra state handled; any other text becomes ReadDefinitionAccess.None.
        /// </summary>
        private ReadDefinitionAccess toReadDefinitionAccess(string str)
        {
            switch (str)
            {
                case "None":
                    return ReadDefinitionAccess.None;
                case "Allowed":
                    return ReadDefinitionAccess.Allowed;
                case "Basic":
                    return ReadDefinitionAccess.Basic;
            }
            return ReadDefinitionAccess.None;
        }

        /// <summary>
        /// save roles, objects access and members on the filesystem
        /// </summary>
        /// <param name="ASDbName">OLAP DB name used to build the file name</param> 
        /// <param name="db">OLAP DB from which roles will be collected</param>
        /// <param name="dbRoles">OLAP DB Roles</param>
        /// <param name="LogFolder">Events directory</param> 
        /// <param name="logEvents">log the events in a specific file</param> 
        /// <param name="appLog">application log</param> 
        public void SaveToFile(string ASinstanceName, string ASDbName, Database db, RoleCollection dbRoles, string LogFolder, bool logEvents, AppLog appLog)
        {
            // count roles minus 1 because of the default role ProjectServerView
            int countOfRoles = dbRoles.Count;
            // The default data role is left out of the saved count. The count on the first line
            // must equal the number of role blocks written, because the reader loops on it.
            if (dbRoles.ContainsName(CSTOLAPDefaultDataRole) == true)
            {
                countOfRoles--;
            }
            CountOfRoles = countOfRoles;

            // create file
            RolesDataFile rolesData = new RolesDataFile(
                ComputeFileName(ASinstanceName, ASDbName), LogFolder, false);
            try
            {
                // add roles count as first line
                rolesData.WriteLine(countOfRoles.ToString());

                // search in role list for a matching role
                DatabasePermissionCollection myDatabasePermissions = db.DatabasePermissions;
                DimensionCollection myDimensions = db.Dimensions;
                CubeCollection myCubes = db.Cubes;

                // Each role block is written as: name, member count, member name and SID pairs, a
                // database flag with optional five values, the dimension count and entries, then the
                // cube count and entries.
                foreach (Role myRole in dbRoles)
                {
                    // filter out the default ProjectServerView role. 
                    if (myRole.Name.Equals(this.CSTOLAPDefaultDataRole) == false)
                    {
                        if (logEvents == true)
                        {
                            appLog.WriteLine(string.Format("Role {0} has {1} members", myRole.Name, myRole.Members.Count.ToString()));
                        }

                        rolesData.WriteLine(myRole.Name);
                        rolesData.WriteLine(myRole.Members.Count.ToString());
                        // add members
                        foreach (RoleMember member in myRole.Members)
                        {
                            if (logEvents == true)
                            {
                                appLog.WriteLine(string.Format("Member {0} with SID  {1}", member.Name, member.Sid));
                            }
                            rolesData.WriteLine(member.Name);
                            rolesData.WriteLine(member.Sid);
                        }
                        // add object access
                        // -----------------
                        // database
                        bool foundMatchingRole = false;
                        foreach (DatabasePermission dbPerm in myDatabasePermissions)
                        {
                            if (dbPerm.Role.Name.Equals(myRole.Name) == true)
                            {
                                foundMatchingRole = true;
                                break;
                            }
                        }
                        if (foundMatchingRole == true)
                        {
                            // This literal "true" and the "False" produced by ToString are both
                            // accepted by Convert.ToBoolean, which ignores case.
                            rolesData.WriteLine("true");
                            // The permission is looked up by role ID, while the presence check above
                            // matched by role name. The five values below must stay in this order
                            // (Administer, Process, Read, Write, ReadDefinition), because ReadFromFile
                            // reads them back in exactly that sequence.
                            DatabasePermission databasePermission = myDatabasePermissions.GetByRole(myRole.ID);
                            // bool.ToString writes "True" or "False", and the enums write their member
                            // names. These are the forms the reader's conversions expect.
                            rolesData.WriteLine(databasePermission.Administer.ToString());
                            rolesData.WriteLine(databasePermission.Process.ToString());
                            rolesData.WriteLine(databasePermission.Read.ToString());
                            rolesData.WriteLine(databasePermission.Write.ToString());
                            rolesData.WriteLine(databasePermission.ReadDefinition.ToString());
                        }
                        else
                        {
                            // default : no permission at all for this role
                            rolesData.WriteLine("false");
                        }

                        // count dimensions that have permission for this role
                        int dimensionCount = 0;
                        // Each dimension is counted at most once per role, thanks to the break, even
                        // if several of its permissions name the role.
                        foreach (Dimension dim in myDimensions)
                        {
                            DimensionPermissionCollection dimPerms = dim.DimensionPermissions;
                            foreach (DimensionPermission dimPerm in dimPerms)
                            {
                                if (dimPerm.Role.Name.Equals(myRole.Name) == true)
                                {
                                    dimensionCount++;
                                    break; // jump to next dimension
                                }
                            }
                        }
                        // add dimension permissions
                        rolesData.WriteLine(dimensionCount.ToString());
                        // The second pass must emit exactly dimensionCount entries, otherwise the reader falls
                        // out of step. Both passes apply the same name test and stop at the first
                        // match per dimension, so they agree.
                        if (dimensionCount > 0)
                        {
                            // add the dimensions that have permission
                            // this is used when replaying a roles scrpit
                            foreach (Dimension dim in myDimensions)
                            {
                                DimensionPermissionCollection dimPerms = dim.DimensionPermissions;
                                foreach (DimensionPermission dimPerm in dimPerms)
                                {
                                    if (dimPerm.Role.Name.Equals(myRole.Name) == true)
                                    {
                                        // this is one considered by permission to the given role
                                        // so we "uses" it
                                        DimensionPermission rolePerm = dimPerms.GetByRole(myRole.ID);
                                        rolesData.WriteLine(dim.Name);
                                        rolesData.WriteLine(rolePerm.Process.ToString());
                                        rolesData.WriteLine(rolePerm.Read.ToString());
                                        rolesData.WriteLine(rolePerm.Write.ToString());
                                        rolesData.WriteLine(rolePerm.ReadDefinition.ToString());
                                        break; // we found active permission, jump to next dimension
                                    }
                                }
                            }
                        }

                        // count Cubes that have permission for this role
                        int cubeCount = 0;
                        // Each cube is counted at most once per role, mirroring the dimension count,
                        // so the number written equals the cube entries written below.
                        foreach (Cube cube in myCubes)
                        {
                            CubePermissionCollection cubePerms = cube.CubePermissions;
                            foreach (CubePermission cubePerm in cubePerms)
                            {
                                if (cubePerm.Role.Name.Equals(myRole.Name) == true)
                                {
                                    cubeCount++;
                                    break; // jump to next cube
                                }
                            }
                        }
                        // add cube permissions
                        rolesData.WriteLine(cubeCount.ToString());
                        // The cube entries must match cubeCount one for one, in the same field order as
                        // the dimension entries minus the dimension name.
                        if (cubeCount > 0)
                        {
                            // add the cubes that have permission
                            // this is used when replaying a roles scrpit
                            foreach (Cube cube in myCubes)
                            {
                                CubePermissionCollection cubePerms = cube.CubePermissions;
                                foreach (CubePermission cubePerm in cubePerms)
                                {
                                    if (cubePerm.Role.Name.Equals(myRole.Name) == true)
                                    {
                                        // this is one considered by permission to the given role
                                        // so we "uses" it
                                        CubePermission rolePerm = cubePerms.GetByRole(myRole.ID);
                                        rolesData.WriteLine(cube.Name);
                                        rolesData.WriteLine(rolePerm.Process.ToString());
                                        rolesData.WriteLine(rolePerm.Read.ToString());
                                        rolesData.WriteLine(rolePerm.Write.ToString());
                                        rolesData.WriteLine(rolePerm.ReadDefinition.ToString());
                                        break; // we found active permission, jump to next cube
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The writer is closed also when an exception stops the loop.
                rolesData.CloseWriter();
            }
        }


        public void ReadFromFile(string ASinstanceName, string ASDbName, Database db, RoleCollection dbRoles, string LogFolder, bool logEvents, AppLog appLog)
        {
            short nbOfRoles = 0;

            // open file
            RolesDataFile rolesData = new RolesDataFile(
                ComputeFileName(ASinstanceName, ASDbName), LogFolder, true);
            try
            {
                // read number of roles
                string line = rolesData.ReadLine();
                // Counts are parsed as Int16, so a count above 32767 or a non-numeric line makes
                // Convert.ToInt16 throw. An empty file gives a null line, which converts to 0, so no
                // roles are restored.
                nbOfRoles = Convert.ToInt16(line);
                // The file is purely positional, with no markers, so every ReadLine here must match
                // one WriteLine in SaveToFile. One missing or extra line shifts every value after it
                // and breaks the conversions that follow.
                for (int rolesCounter = 1; rolesCounter <= nbOfRoles; rolesCounter++)
                {
                    // read role name
                    string rolename = rolesData.ReadLine();
                    // Roles are added to db.Roles, not to the dbRoles parameter. The role is updated
                    // before its permissions are added, because those permissions refer to role.ID.
                    Role role = db.Roles.Add(rolename);
                    // read number of members
                    line = rolesData.ReadLine();
                    short nbmembers = Convert.ToInt16(line);
                    for (int membersCounter = 1; membersCounter <= nbmembers; membersCounter++)
                    {
                        string membername = rolesData.ReadLine();
                        string sid = rolesData.ReadLine();
                        RoleMember member = new RoleMember(membername, sid);
                        role.Members.Add(member);
                    }
                    // Update is called once all members are added, so the role reaches the server with
                    // its full membership.
                    role.Update();
                    // read permissions for DATABASE
                    line = rolesData.ReadLine();
                    // When the flag is false, no database permission lines follow, so the next line
                    // read is the dimension count.
                    bool DBpermissions = Convert.ToBoolean(line);
                    if (DBpermissions == true)
                    {
                        DatabasePermission dbperms = db.DatabasePermissions.Add(role.ID);
                        line = rolesData.ReadLine();
                        dbperms.Administer = Convert.ToBoolean(line);
                        line = rolesData.ReadLine();
                        dbperms.Process = Convert.ToBoolean(line);
                        line = rolesData.ReadLine();
                        dbperms.Read = toReadAccess(line);
                        line = rolesData.ReadLine();
                        dbperms.Write = toWriteAccess(line);
                        line = rolesData.ReadLine();
                        dbperms.ReadDefinition = toReadDefinitionAccess(line);
                        // Each permission is sent to the server as soon as it is filled in.
                        dbperms.Update();
                    }
                    // read permissions for Dimensions
                    line = rolesData.ReadLine();
                    short nbDimPerms = Convert.ToInt16(line);
                    for (int counter = 1; counter <= nbDimPerms; counter++)
                    {
                        // read dimension name
                        string dimName = rolesData.ReadLine();
                        // The dimension is found by the name saved earlier. The rebuilt database must
                        // still contain a dimension with that name.
                        Dimension dim = db.Dimensions.GetByName(dimName);
                        DimensionPermission dimperm = dim.DimensionPermissions.Add(role.ID);
                        line = rolesData.ReadLine();
                        dimperm.Process = Convert.ToBoolean(line);
                        line = rolesData.ReadLine();
                        dimperm.Read = toReadAccess(line);
                        line = rolesData.ReadLine();
                        dimperm.Write = toWriteAccess(line);
                        line = rolesData.ReadLine();
                        dimperm.ReadDefinition = toReadDefinitionAccess(line);
                        dimperm.Update();
                    }
                    // read permissions for Cubes
                    line = rolesData.ReadLine();
                    short nbCubePerms = Convert.ToInt16(line);
                    for (int counter = 1; counter <= nbCubePerms; counter++)
                    {
                        // read cube name
                        string cubeName = rolesData.ReadLine();
                        // The cube is found by its saved name, so cube names must be the same after
                        // the rebuild.
                        Cube cube = db.Cubes.GetByName(cubeName);
                        CubePermission cubeperm = cube.CubePermissions.Add(role.ID);
                        line = rolesData.ReadLine();
                        cubeperm.Process = Convert.ToBoolean(line);
                        line = rolesData.ReadLine();
                        cubeperm.Read = toReadAccess(line);
                        line = rolesData.ReadLine();
                        cubeperm.Write = toWriteAccess(line);
                        line = rolesData.ReadLine();
                        cubeperm.ReadDefinition = toReadDefinitionAccess(line);
                        cubeperm.Update();

                    }
                }
            }
            finally
            {
                // The reader is closed also when an exception stops the restore.
                rolesData.CloseReader();
            }
        }
    }
}

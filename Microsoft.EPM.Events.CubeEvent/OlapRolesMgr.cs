using System;
using Microsoft.AnalysisServices;

namespace Microsoft.EPM.Events
{
    /// <summary>
    /// Manages the backup-restore of OLAP roles, with data in OLAPRoles_for_ASInstanceName__DatabaseName.txt
    /// which is written and read from the folder configured in the EventHandler's LogFolder setting.
    /// </summary>
    class OlapRolesMgr
    {
        #region Fields
        /// <summary>
        /// Role count from the last save, excluding the built-in data role; kept for callers and
        /// not read when restoring.
        /// </summary>
        private int nbOfRoles;
        /// <summary>
        /// Built-in role that is never saved: SaveToFile drops it from the count and skips it in
        /// the loop, so the restore only recreates custom roles.
        /// </summary>
        private string CSTOLAPDefaultDataRole = "ProjectServerViewOlapDataRole";
        #endregion

        #region Settings
        public int CountOfRoles
        {
            get { return nbOfRoles; }
            set { nbOfRoles = value; }
        }
        #endregion

        #region helpers

        /// <summary>
        /// Backslashes in a named instance become underscores so the name is usable in a file name,
        /// e.g. "SRV\OLAP" with "PWA_Cube" gives "SRV_OLAP__PWA_Cube". Save and restore must build
        /// the name the same way or the restore opens a different file.
        /// </summary>
        private string ComputeFileName(String ASinstanceName, String ASDbName)
        {
            return ASinstanceName.Replace(@"\", "_") + "__" + ASDbName;
        }


        /// <summary>
        /// Reverses the enum ToString() written by SaveToFile. Any unknown or null text falls back
        /// to None, so a damaged line restores less access rather than failing.
        /// </summary>
        private ReadAccess toReadAccess(string str)
        {
            switch (str)
            {
                case "None":
                    return ReadAccess.None;

                case "Allowed":
                    return ReadAccess.Allowed;

                default:
                    return ReadAccess.None;
            }
        }

        /// <summary>
        /// Same fallback as toReadAccess: unknown or null text gives WriteAccess.None.
        /// </summary>
        private WriteAccess toWriteAccess(string str)
        {
            switch (str)
            {
                case "None":
                    return WriteAccess.None;

                case "Allowed":
                    return WriteAccess.Allowed;

                default:
                    return WriteAccess.None;
            }
        }

        /// <summary>
        /// Basic is the only value beyond None and Allowed that is mapped; any other text becomes
        /// None.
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

                default:
                    return ReadDefinitionAccess.None;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Serializes the database roles to the file obtained off the ASinstance and Database name
        /// storaged at the folder configured in the EventHandler LogFolder setting
        /// </summary>
        /// <param name="ASinstanceName">The SS Analysis name</param>
        /// <param name="ASDbName">The PWA Db name</param>
        /// <param name="db">The OLAP Database</param>
        /// <param name="dbRoles">The OLAP roles</param>
        /// <param name="LogFolder">The folder where the file is going to be saved</param>
        /// <param name="logEvents">Indicates if this class should write to log file during execution</param>
        /// <param name="appLog">The EventHandler's AppLog for recording important milestones</param>
        public void SaveToFile(String ASinstanceName, String ASDbName, Database db, RoleCollection dbRoles, String LogFolder, bool logEvents, AppLog appLog)
        {
            // dbRoles.Count includes ProjectServerViewOlapDataRole
            int nbRoles = dbRoles.Count;

            // The file header must equal the number of role blocks written below, because the
            // reader loops exactly that many times. The built-in role is skipped in the loop, so
            // it is left out of the count here too.
            if (dbRoles.ContainsName(CSTOLAPDefaultDataRole))
            {
                nbRoles--;
            }

            CountOfRoles = nbRoles;

            // Opens the file for writing; an existing file for this instance and database is
            // overwritten.
            RolesDataFile rdf = new RolesDataFile(ComputeFileName(ASinstanceName, ASDbName), LogFolder, false);
            try
            {
                // tell how many roles in file to retrieve at once when restoring

                rdf.WriteLine(nbRoles.ToString());

                // Permissions sit on the database, dimensions and cubes, not on the role, so each role
                // has to be matched against these collections by name.
                DatabasePermissionCollection dbDatabasePermitions = db.DatabasePermissions;
                DimensionCollection asDimensions = db.Dimensions;
                CubeCollection asCubes = db.Cubes;

                // One block per role: name, member count, then a name and SID line per member, a
                // database flag with five values when true, a dimension count with five lines per
                // dimension, and a cube count with five lines per cube. ReadFromFile reads in exactly
                // this order, so both methods must change together.
                foreach (Role role in dbRoles)
                {
                    //also filter out OlapViewDataRol
                    if (!role.Name.Equals(CSTOLAPDefaultDataRole))
                    {
                        if (logEvents)
                        {
                            appLog.WriteLine(String.Format("Role {0} has {1} members", role.Name, role.Members.Count.ToString()));
                        }

                        //Write and save Role name
                        rdf.WriteLine(role.Name);
                        //Write and save Member count
                        rdf.WriteLine(role.Members.Count.ToString());
                        //Write and save each member and SID
                        foreach (RoleMember member in role.Members)
                        {
                            if (logEvents)
                            {
                                appLog.WriteLine(String.Format("Member {0} with SID  {1}", member.Name, member.Sid));
                            }

                            // Name and SID go on separate lines, so a member name that contains a line
                            // break would shift every line after it on restore.
                            rdf.WriteLine(member.Name);
                            rdf.WriteLine(member.Sid);
                        }

                        // DATABASE PERMISSION section in ROLE definition

                        bool bHasDatabasePermition = false;
                        //a Role has either 1 or 0 DB Permitions
                        foreach (DatabasePermission dbPermission in dbDatabasePermitions)
                        {
                            // Matching is by role name, while the permission is then fetched by role
                            // ID.
                            if (dbPermission.Role.Name.Equals(role.Name))
                            {
                                bHasDatabasePermition = true;
                                break;
                            }
                        }

                        if (bHasDatabasePermition)
                        {
                            // "true"/"false" matches Boolean.ToString, so Convert.ToBoolean can read
                            // it back.
                            rdf.WriteLine("true");
                            //Get DB permission for the role
                            DatabasePermission dbp = dbDatabasePermitions.GetByRole(role.ID);
                            //Write Admin from the Default permission
                            rdf.WriteLine(dbp.Administer.ToString());
                            //Write Process from the Default permission
                            rdf.WriteLine(dbp.Process.ToString());
                            //Write Read from the Default permission
                            rdf.WriteLine(dbp.Read.ToString());
                            //Write Write from the Default permission
                            rdf.WriteLine(dbp.Write.ToString());
                            //Write ReadDefinition from the Default permission
                            rdf.WriteLine(dbp.ReadDefinition.ToString());
                        }
                        else
                        {
                            rdf.WriteLine("false");
                        }


                        // DIMENSION ACCESS section in ROLE definition

                        //nr of dimensions
                        int nbDims = 0;
                        // First pass only counts, because the count line must come before the
                        // per-dimension lines.
                        foreach (Dimension dim in asDimensions)
                        {
                            DimensionPermissionCollection dimPermissions = dim.DimensionPermissions;

                            //a dimension has N Roles, so look just for the current role
                            foreach (DimensionPermission dimPermission in dimPermissions)
                            {
                                if (dimPermission.Role.Name.Equals(role.Name))
                                {//found dimension permission for the role
                                    nbDims++;
                                    break;
                                }
                            }
                        }

                        //send the nbr of dimensions to restore-flow
                        rdf.WriteLine(nbDims.ToString());

                        // Second pass writes the entries. It must use the same name test as the
                        // counting pass so the count equals the number of entries written.
                        if (nbDims > 0)
                        {
                            //Loop thru dimensions
                            foreach (Dimension dim in asDimensions)
                            {
                                DimensionPermissionCollection dimPermissions = dim.DimensionPermissions;

                                // The flag variable is reused here to mean "dimension has a permission
                                // for this role".
                                bHasDatabasePermition = false;
                                //Verify for X Role
                                foreach (DimensionPermission dimPermission in dimPermissions)
                                {
                                    if (dimPermission.Role.Name.Equals(role.Name))
                                    {
                                        bHasDatabasePermition = true;
                                        break;
                                    }
                                }

                                if (bHasDatabasePermition)
                                {
                                    //Get the Default Dimension permission Access
                                    DimensionPermission p = dimPermissions.GetByRole(role.ID);

                                    // The dimension is written by name, and the restore looks it up by
                                    // name, so a dimension renamed or dropped before restore makes
                                    // GetByName fail.
                                    rdf.WriteLine(dim.Name);
                                    rdf.WriteLine(p.Process.ToString());
                                    rdf.WriteLine(p.Read.ToString());
                                    rdf.WriteLine(p.Write.ToString());
                                    rdf.WriteLine(p.ReadDefinition.ToString());
                                }
                            }
                        }


                        // CUBE ACCESS section in ROLE definition

                        int nbCubes = 0;
                        //Loop thru Cubes
                        foreach (Cube cube in asCubes)
                        {
                            // Counting pass for cubes; same rule as for dimensions, the count must
                            // match the entries written next.
                            CubePermissionCollection cubePermissions = cube.CubePermissions;

                            foreach (CubePermission cubePermission in cubePermissions)
                            {
                                if (cubePermission.Role.Name.Equals(role.Name))
                                {
                                    nbCubes++;
                                    break;
                                }
                            }
                        }

                        //send the nbr of cubes to restore-flow
                        rdf.WriteLine(nbCubes.ToString());

                        if (nbCubes > 0)
                        {
                            //Loop thru Cubes
                            foreach (Cube cube in asCubes)
                            {
                                CubePermissionCollection cubePermissions = cube.CubePermissions;

                                bHasDatabasePermition = false;
                                //Verify for X Rol
                                foreach (CubePermission cubePermission in cubePermissions)
                                {
                                    if (cubePermission.Role.Name.Equals(role.Name))
                                    {
                                        bHasDatabasePermition = true;
                                        break;
                                    }
                                }

                                if (bHasDatabasePermition)
                                {
                                    CubePermission p = cubePermissions.GetByRole(role.ID);

                                    // Cube entry has four values after the name; unlike the database
                                    // entry it has no Administer line.
                                    rdf.WriteLine(cube.Name);
                                    rdf.WriteLine(p.Process.ToString());
                                    rdf.WriteLine(p.Read.ToString());
                                    rdf.WriteLine(p.Write.ToString());
                                    rdf.WriteLine(p.ReadDefinition.ToString());
                                }
                            }
                        }
                        //   ---------  end of read/write one-role
                    }
                }
            }
            finally
            {
                // Flushes the buffered writer; without the close the file can end up empty or cut
                // short.
                rdf.CloseWriter();
            }
        }

        /// <summary>
        /// Deserializes the database roles from the file obtained off the ASinstance and Database name
        /// storaged at the folder configured in the EventHandler LogFolder setting
        /// </summary>
        /// <param name="ASinstanceName">The SS Analysis name</param>
        /// <param name="ASDbName">The PWA Db name</param>
        /// <param name="db">The OLAP Database</param>
        /// <param name="dbRoles">The OLAP roles to add</param>
        /// <param name="LogFolder">The folder where the file is going to be saved</param>
        /// <param name="logEvents">Indicates if this class should write to log file during execution</param>
        /// <param name="appLog">The EventHandler's AppLog for recording important milestones</param>
        public void ReadFromFile(String ASinstanceName, String ASDbName, Database db, RoleCollection dbRoles, String LogFolder, bool logEvents, AppLog appLog)
        {
            // Counts are parsed as Int16, so a count above 32767 makes Convert throw.
            short nbOfRoles = 0;
            RolesDataFile rdf = new RolesDataFile(ComputeFileName(ASinstanceName, ASDbName), LogFolder, true);
            try
            {
                // Opens the file saved for this instance and database; StreamReader throws if no save
                // was ever made, and the caller reports that as a failed restore.
                String readLine = rdf.ReadLine();
                // tell how many roles in file to retrieve at once when restoring
                nbOfRoles = System.Convert.ToInt16(readLine);

                String roleName, roleUserName, roleUserSid;

                // Every ReadLine below must mirror a WriteLine in SaveToFile in the same order; one
                // line out of step misreads the rest of the file.
                for (int i = 1; i <= nbOfRoles; ++i)
                {
                    roleName = rdf.ReadLine();
                    // Adds a role by its saved name; if processing left a role with that name in
                    // place, the add can fail and abort the rest of the restore.
                    Role newRole = db.Roles.Add(roleName);

                    readLine = rdf.ReadLine();
                    short nbOfMembers = System.Convert.ToInt16(readLine);

                    for (int j = 1; j <= nbOfMembers; ++j)
                    {
                        roleUserName = rdf.ReadLine();
                        roleUserSid = rdf.ReadLine();

                        RoleMember user = new RoleMember(roleUserName, roleUserSid);
                        newRole.Members.Add(user);
                    }
                    // Role must be stored on the server before permissions can refer to its ID.
                    newRole.Update();

                    readLine = rdf.ReadLine();
                    //no TRUE/FALSE translation since it's a normalized true/false form from Saving operation
                    bool haspermition = System.Convert.ToBoolean(readLine);

                    if (haspermition)
                    {
                        // Database permission is recreated only when the save found one; the five
                        // values follow in the order they were written.
                        DatabasePermission asDbPerm = db.DatabasePermissions.Add(newRole.ID);

                        readLine = rdf.ReadLine();
                        // Administer is read only here; the dimension and cube entries have no such
                        // line.
                        asDbPerm.Administer = System.Convert.ToBoolean(readLine);

                        readLine = rdf.ReadLine();
                        asDbPerm.Process = System.Convert.ToBoolean(readLine);
                        readLine = rdf.ReadLine();
                        asDbPerm.Read = toReadAccess(readLine);

                        readLine = rdf.ReadLine();
                        asDbPerm.Write = toWriteAccess(readLine);

                        readLine = rdf.ReadLine();
                        asDbPerm.ReadDefinition = toReadDefinitionAccess(readLine);

                        asDbPerm.Update();
                    }

                    //  Dimension Section
                    readLine = rdf.ReadLine();
                    short nbDims = System.Convert.ToInt16(readLine);

                    for (int j = 1; j <= nbDims; ++j)
                    {
                        String dimName = rdf.ReadLine();

                        // Looked up by saved name; a missing dimension throws and stops every later
                        // role.
                        Dimension asDim = db.Dimensions.GetByName(dimName);

                        // Permission is linked to the new role's ID, which the server may have
                        // assigned differently from the saved role.
                        DimensionPermission dimPermision = asDim.DimensionPermissions.Add(newRole.ID);

                        readLine = rdf.ReadLine();
                        dimPermision.Process = System.Convert.ToBoolean(readLine);

                        readLine = rdf.ReadLine();
                        dimPermision.Read = toReadAccess(readLine);

                        readLine = rdf.ReadLine();
                        dimPermision.Write = toWriteAccess(readLine);

                        readLine = rdf.ReadLine();
                        dimPermision.ReadDefinition = toReadDefinitionAccess(readLine);

                        dimPermision.Update();
                    }


                    //  Cube Permission Section
                    readLine = rdf.ReadLine();
                    short nbCubes = System.Convert.ToInt16(readLine);
                    for (int j = 1; j <= nbCubes; ++j)
                    {
                        String cubeName = rdf.ReadLine();

                        // Same lookup rule as for dimensions; a missing cube name throws.
                        Cube asCube = db.Cubes.GetByName(cubeName);

                        CubePermission cubePermission = asCube.CubePermissions.Add(newRole.ID);

                        readLine = rdf.ReadLine();
                        cubePermission.Process = System.Convert.ToBoolean(readLine);

                        readLine = rdf.ReadLine();
                        cubePermission.Read = toReadAccess(readLine);

                        readLine = rdf.ReadLine();
                        cubePermission.Write = toWriteAccess(readLine);

                        readLine = rdf.ReadLine();
                        cubePermission.ReadDefinition = toReadDefinitionAccess(readLine);

                        cubePermission.Update();
                    }

                }
            }
            finally
            {
                // Runs when a step above throws too, so the file is never left open.
                rdf.CloseReader();
            }
        }
        #endregion
    }
}

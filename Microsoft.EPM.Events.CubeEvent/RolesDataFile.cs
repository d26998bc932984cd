using System;
using System.IO;
using System.Threading;

namespace Microsoft.EPM.Events
{
    /// <summary>
    /// Encapsulates operations with the file where OLAP roles are saved or read from.
    /// </summary>
    class RolesDataFile
    {
        /// <summary>
        /// Only one of these is set: the writer in write mode, the reader in read mode.
        /// </summary>
        private StreamWriter swData;
        private StreamReader srData;

        private String fileName;

        public StreamWriter SwData
        {
            get { return swData; }
        }

        public String FileName
        {
            get { return fileName; }
        }

        /// <summary>
        /// Create a file or data file for reading and stores in the designated folder
        /// </summary>
        /// <param name="rolesFile">The name part identifying the OLAP instance and database</param>
        /// <param name="DataFolder">The folder where to save the file</param>
        /// <param name="Reader">True if reading from the file, false for writing</param>
        public RolesDataFile(String rolesFile, String DataFolder, bool Reader)
        {
            // DataFolder is joined without a separator, so it has to end in a backslash, e.g.
            // "C:\Logs\" gives "C:\Logs\OLAPRoles_for_X.txt".
            fileName = String.Format("OLAPRoles_for_{0}.txt", rolesFile);
            String path = DataFolder + fileName;

            if (Reader)
            {
                srData = new StreamReader(path);
            }
            else
            {
                try
                {
                    // Writing overwrites any file already at the path.
                    swData = new StreamWriter(path);
                }
                catch (Exception)
                {
                    // After one second, tries DataFolder once more, where ReadFromFile looks; a
                    // second failure is thrown to the caller.
                    Thread.Sleep(1000);
                    swData = new StreamWriter(path);
                }
            }
        }

        /// <summary>
        /// Reads a agiven line from the OLAP roles file
        /// </summary>
        public String ReadLine()
        {
            return (srData.ReadLine());
        }

        /// <summary>
        /// Writes the content in the OLAP role file without the current date and time
        /// </summary>
        /// <param name="toWrite">The content to write</param>
        public void WriteLine(String toWrite)
        {
            WriteLine(toWrite, false);
        }

        /// <summary>
        /// Writes the content in the OLAP role, including or not with the current date and time
        /// </summary>
        /// <param name="toWrite">The content to write</param>
        /// <param name="dateTime">Boolean flag - if true write with current date and time</param>
        public void WriteLine(String toWrite, bool dateTime)
        {
            // Role data is written without a timestamp so each line holds only the value the
            // reader parses.
            if (dateTime)
            {
                swData.WriteLine(String.Format("{0} {1}",
                    System.DateTime.Now.ToLongTimeString(), toWrite));
            }
            else
            {
                swData.WriteLine(toWrite);
            }
        }

        /// <summary>
        /// Writes in the OLAP role specified StreamWriter
        /// </summary>
        /// <param name="sw">The target StreamWriter, AppLog or Role File</param>
        /// <param name="toWrite">The content to write</param>
        public static void WriteLine(StreamWriter sw, String toWrite)
        {
            sw.WriteLine(System.DateTime.Now.ToLongTimeString() + " : " + toWrite);
        }

        /// <summary>
        /// Closes the StreamWriter for the OLAP role
        /// </summary>
        public void CloseWriter()
        {
            // CloseWriter is safe to call on a reader instance, where the writer is null.
            if (this.SwData != null)
            {
                this.SwData.Close();
            }
        }

        /// <summary>
        /// Closes the StreamReader for the OLAP role
        /// </summary>
        public void CloseReader()
        {
            if (srData != null)
            {
                srData.Close();
            }
        }
    }
}

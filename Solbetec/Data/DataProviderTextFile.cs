using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Solbetec.Data;

namespace Solbetec.Data
{
    public class DataProviderTextFile : DataProvider
    {
        private string fileName;
        private int linePointer;
        private string[] fileLines;

        /// <summary>
        /// The whole file is read as ASCII up front; search then walks these lines with one cursor
        /// that is shared across its recursive calls.
        /// </summary>
        public DataProviderTextFile(string fileName)
        {
            this.fileName = fileName;
            fileLines = File.ReadAllLines(this.fileName, Encoding.ASCII);
            linePointer = 0;
            dnHighPartRight = false;
            dnSeperator = @"\";
        }

        public override DataNode search(string searchBase, SearchScope searchScope, DataNode dnRoot)
        {
            // A null root marks the top-level call: the cursor goes back to the first line and a
            // root node named after searchBase is made.
            if (dnRoot == null)
            {
                // We call the textfile-provider the first time
                dnRoot = new DataNode(searchBase, this);
                linePointer = 0;
                dnRoot.dp = this;
            }
            StringBuilder line = new StringBuilder(256);
            while (linePointer < fileLines.Length)
            {
                line.Length = 0;
                line.Append(fileLines[linePointer].Trim());
                if (line.Length == 0 || line[0] == '#')
                {
                    // line is blank or comment
                    linePointer++;
                    continue;
                }
                else if (line[0] == '[' && line[1] == '\\')
                {
                    // end of recursive loading (i've found the end of my dirr)
                    linePointer++;
                    // A line starting with "[\" closes the current section. The cursor moves past
                    // it and control returns to the caller's loop, which carries on from there.
                    return dnRoot;
                }
                else if (line[0] == '[')
                {
                    // subDirOrDataNode found
                    // remove first and last char from line (the inly ones [])
                    line.Remove(0, 1);
                    // Drops the closing bracket, so "[Sub]" becomes "Sub".
                    line.Length -= 1;
                    
                    // create DataNode as a child of the node being filled
                    DataNode dn = new DataNode(line.ToString(), dnRoot);

                    // add pointer to next line (where we continue our search) in
                    // order to ensure we do not loop at very small directory-trees
                    linePointer++;
                    
                    // now search the subDirs/dataNodes; the nested search leaves the cursor
                    // behind the section's closing line, where this loop goes on
                    this.search(dn.getFdn(), searchScope, dn);
                    continue;
                }
                // parse assignments in each directory/searchbase

                // search for = char
                int i = -1;
                // Splits on the first '=' only: "a=b=c" gives the name "a" and the value "b=c".
                for (int j = 0; j < line.Length; j++)
                {
                    if(line[j] == '=')
                    {
                        i = j;
                        break;
                    }
                }
        
                // A line without '=' stops loading, with the file name and the 1-based line number
                // in the message.
                if(i == -1)
                {
                    throw new Exception("Invalid line in config file. " + fileName + ":" + (linePointer + 1) + " \n" + line);
                }
                
                string strLine = line.ToString();

                string attributeName = strLine.Substring(0,i);
                i++;
                string attributeValue = strLine.Substring(i,strLine.Length - i);
                DataAttribute existingDA = dnRoot.getEntryByName(attributeName);
                // A name repeated in one section turns its value into a string array. "x=1" then
                // "x=2" gives {"1","2"}, and a third "x=3" extends it to three entries.
                if (existingDA != null)
                {
                    string[] tmpVals;
                    if (existingDA.value is string[])
                    {
                        tmpVals = new string[((string[])existingDA.value).Length + 1];
                        Array.Copy((string[])existingDA.value, tmpVals, tmpVals.Length - 1);
                        tmpVals[tmpVals.Length - 1] = attributeValue;
                    }
                    else
                    {
                        tmpVals = new string[2];
                        tmpVals[0] = ((string)existingDA.value);
                        tmpVals[1] = attributeValue;
                    }
                    existingDA.value = tmpVals;
                    // oldValue gets the same array, so the grown value counts as loaded rather
                    // than edited.
                    existingDA.oldValue = tmpVals;
                    existingDA.state = DataAttribute.State._UNMODIFIED;
                }
                else
                {
                    DataAttribute da = new DataAttribute(dnRoot, attributeName, attributeValue, DataAttribute.State._UNMODIFIED);
                    dnRoot.addEntry(da);
                }
                linePointer++;
            }

            // Reaching the end of the file also ends every section that is still open.
            return dnRoot;
        }

        public override void update(DataNode dn, bool recursive)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}

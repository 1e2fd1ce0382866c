/*
 * Attribute tagging a type with comma-separated backup group names, split without trimming.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup;

public class Backup : Attribute
{
    public List<string> groupname;

    public Backup(string name)
    {
        groupname = name.Split(',').ToList();
    }
}

/*
 * Plain holders for a file, an alert and an alert type, with no behaviour beyond keeping values.
 * An alert's code and description come from its constructor and change only through Set_Code and
 * Set_Description, while its type, person, object code and creation date have open setters and are
 * filled after construction. An alert refers to an Obnovik_Alert_Type_BO object, whose Email is
 * the address for that type.
 */
using System;

namespace ObnovikWeb
{
    public class Obnovik_File_BO
    {
        public string Code { get; private set; }
        public string Name { get; private set; }

        public Obnovik_File_BO(string code, string name)
        {
            Code = code;
            Name = name;
        }
    }

    public class Obnovik_Alert_BO
    {
        public string Code { get; private set; }
        public string Description { get; private set; }
        public Obnovik_Alert_Type_BO Alert_Type { get; set; }
        public string Person { get; set; }
        public string Object_Code { get; set; }
        public DateTime Creation_Date { get; set; }

        public Obnovik_Alert_BO(string code, string description)
        {
            Code = code;
            Description = description;
        }

        public void Set_Code(string code)
        {
            Code = code;
        }

        public void Set_Description(string description)
        {
            Description = description;
        }
    }

    public class Obnovik_Alert_Type_BO
    {
        public string Code { get; private set; }
        public string Description { get; private set; }
        // The address the alerts of this type are mailed to
        public string Email { get; private set; }

        /// <summary>
        /// Internal, so these are built inside this assembly, as Get_Object does from an alert_type
        /// row.
        /// </summary>
        internal Obnovik_Alert_Type_BO(string code, string description, string email)
        {
            Code = code;
            Description = description;
            Email = email;
        }
    }
}

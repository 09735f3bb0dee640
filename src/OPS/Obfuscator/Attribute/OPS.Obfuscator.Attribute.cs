// OPS Obfuscator API

using System;

namespace OPS.Obfuscator.Attribute {
    /// <summary>
    /// Empty marker limited to classes; it and the two below carry no members, so only code reading
    /// them gives them meaning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DoNotObfuscateClassAttribute : System.Attribute {

    }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method)]
    public class DoNotObfuscateMethodBodyAttribute : System.Attribute {
       
    }

    [AttributeUsage(AttributeTargets.All)]
    public class DoNotRenameAttribute : System.Attribute {

    }
}

// Stand-in for two namespaces that the scripts name only in `using` lines. It is compiled into the
// scripts' own assembly, since a namespace with no types does not cross an assembly boundary.
namespace UnityEngine.SceneManagement { }
namespace Facebook.Unity { }

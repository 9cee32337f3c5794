/*
 * Builds the WebXi node paths that are used to look up device nodes, each one extending the /WebXi
 * root or another path.
 */
namespace PRIROLOR.Platform.Communication.WebXi
{
    public static class Paths
    {
        public static readonly string WebXi = "/WebXi";
        /// <summary>
        /// Static fields initialise in textual order, so WebXi must stay declared before the paths
        /// built from it.
        /// </summary>
        public static readonly string Access = Paths.WebXi + "/Device/Access";
        public static readonly string User = Paths.Access + "/User";
        public static readonly string Streams = Paths.WebXi + "/Streams";
        public static readonly string Sequences = Paths.WebXi + "/Sequences";
        public static readonly string Applications = Paths.WebXi + "/Applications";
        public static readonly string TimeFamily = Paths.WebXi + "/Device/TimeFamily";
    }
}

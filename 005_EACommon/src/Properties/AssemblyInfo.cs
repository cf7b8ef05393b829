using System.Runtime.CompilerServices;

// Several EACommon classes are internal and were compiled into each part; they are built once here.
[assembly: InternalsVisibleTo("EAEngine")]
[assembly: InternalsVisibleTo("IxleRel")]
[assembly: InternalsVisibleTo("EACmd")]
[assembly: InternalsVisibleTo("EATray")]
[assembly: InternalsVisibleTo("AlphaTests")]

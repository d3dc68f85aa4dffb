/*
 * Combinable bit flags; for example, 3 sets both RequiresAuthorization and RequiresUsername.
 */
using System;

namespace AlvoNex.Iis {
  [Flags]
    public enum ResponseTransformerFlags
  {
    None = 0,
      RequiresAuthorization = 1,
      RequiresUsername = 2
  }
}

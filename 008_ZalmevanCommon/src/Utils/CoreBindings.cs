/*
 * Holds two public, mutable lookup tables: names mapped to Guids, and names mapped to lists of
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Common.Utils;

public class CoreBindings
{
	public Dictionary<string, Guid> guidMapper = new Dictionary<string, Guid>();
	public Dictionary<string, List<string>> DeletedFilesInCurrVersion = new Dictionary<string, List<string>>();
}

/*
 * Cache entry pairing a loaded function type with a hash of its DLL content.
 */
#region

using System;
using MinoVel.CalcController;

#endregion

namespace MinoVel.Calculator
	{
		class FbFuncDesc
		{
			public int DllHash { get; set; }
			public Type FbType { get; set; }
		}
	}

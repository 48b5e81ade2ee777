using System;
using System.Collections.Concurrent;


using System.Linq.Expressions;
#if NETFX_CORE
#else
#endif

namespace SQLite {
	[Flags]
	public enum CreateFlags {
		None = 0,
		ImplicitPK = 1,
		ImplicitIndex = 2,
		AllImplicit = 3,
		AutoIncPK = 4,
		FullTextSearch3 = 0x100,
		FullTextSearch4 = 0x200
	}

	public enum CreateTableResult {
		Created,
		Migrated
	}

	public enum NotifyTableChangedAction {
		Insert,
		Update,
		Delete,
	}

	[Flags]
	public enum SQLiteOpenFlags {
	    ReadOnly = 0x00000001,
		ReadWrite = 0x00000002,
		Create = 0x00000004,
		NoMutex = 0x00008000,
		FullMutex = 0x00010000,
		SharedCache = 0x00020000,
		PrivateCache = 0x00040000,
		ProtectionComplete = 0x00100000,
		ProtectionCompleteUnlessOpen = 0x00200000,
		ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
		ProtectionNone = 0x00400000
	}
}

print("[LuaHello] Hello from a stand-in Lua mod")

print("[Framework] loaded")

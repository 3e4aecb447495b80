print("[Economy Ammo] loaded")

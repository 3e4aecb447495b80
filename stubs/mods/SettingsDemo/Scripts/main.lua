print("[SettingsDemo] loaded")

print("[NeedsMissing] loaded")

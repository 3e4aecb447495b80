print("[Economy Direct] loaded")

print("[NexusDemo] 1.1.0")

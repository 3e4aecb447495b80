print("[NexusDemo] 1.0.0")

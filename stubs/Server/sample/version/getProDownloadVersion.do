{"version": "1", "isUnZip": 0, "isDownLoadZip": 1, "isSilentDownLoadZip": 0, "downloadMoudle": "default"}

{"version": "1.0.0", "update": 0, "isDotUseYoo": 0, "moduleList": "hall|fish", "labelList": "base|fish"}

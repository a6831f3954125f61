"""Stand-in for the port's game_languages.py: the languages a game copy holds.

`game_languages.py <folder> --json` prints {"rows": [{"system": [ids], "speech": bool}]}: one row
per text language found in the copy's data folders (<data>/build/main/text/<code>), with the
console's system language ids for it, and whether its speech (<data>/build/main/sound1/speech/<code>)
is there too.
"""
import json
import os
import sys

# The console's system language ids by language code.
IDS = {"ja": [0], "en": [1, 18], "fr": [2, 22], "es": [3, 20], "de": [4], "it": [5], "nl": [6],
       "pt": [7, 17], "ru": [8], "pl": [16]}

folder = sys.argv[1]
rows, seen = [], set()
for data in sorted(d for d in os.listdir(folder) if d.endswith("data")):
    main = os.path.join(folder, data, "build", "main")
    text = os.path.join(main, "text")
    for code in sorted(os.listdir(text)) if os.path.isdir(text) else []:
        if code in IDS and code not in seen:
            seen.add(code)
            rows.append({"system": IDS[code], "speech": os.path.isdir(os.path.join(main, "sound1", "speech", code))})
print(json.dumps({"rows": rows}))

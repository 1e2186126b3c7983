{
  "sources": [
    {
      "file": "/build/demo/src/main.st",
      "checksum": "E6-98-9B-95-2E-CD-57-98-F1-6D-B7-42-7B-79-92-7D-FC-17-DC-28-64-7E-83-9B-B4-AD-0B-62-E4-1F-69-1C",
      "functions": [
        {
          "name": "Conveyor.Run",
          "block": "Conveyor",
          "lines": [ 10, 11, 12 ],
          "variables": { "running": "BOOL", "count": "INT", "speed": "REAL" }
        },
        {
          "name": "Conveyor.Stop",
          "block": "Conveyor",
          "lines": [ 16, 17 ],
          "variables": { "running": "BOOL", "speed": "REAL" }
        },
        {
          "name": "Mixer.Heat",
          "block": "Mixer",
          "lines": [ 28 ],
          "variables": { "temperature": "REAL", "heating": "BOOL" }
        }
      ]
    }
  ]
}

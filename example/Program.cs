/*
 * The start: does the host's part for the plugin. As the loader it makes the plugin (its config
 * file is BepInEx/config/<guid>.cfg under the folder this runs in, its log the console) and calls
 * Load. As the game it lays out a circuit of about 1.2 km with a penalty zone inside one corner, puts
 * eight cars on the grid and runs a race of three laps and the cool-down lap after it at 60 frames a
 * second. Each race second it prints, for every car, its lap, speed (m/s), offset from the AI path
 * (m, + is left), throttle and brake; at the end the hardest deceleration of a finished car after its
 * finish. The stand-in game has no contact between cars, so a car that runs into another drives through it.
 */
using System;
using System.Linq;
using BetterAI;
using CircuitSuperstars;
using FireParticipation;
using UnityEngine;

const int Laps = 3, Cars = 8;
const float Dt = 1f / 60f, TimeLimit = 600f;

new Plugin().Load();

// Start and finish half way down the main straight; four left-handers of 60, 25, 40 and 15 m.
float Quarter(float radius) => MathF.PI / 2f * radius;
var circuit = new Circuit("Main circuit", (175f, 0f), (Quarter(60f), 60f), (120f, 0f), (Quarter(25f), 25f),
    (360f, 0f), (Quarter(40f), 40f), (150f, 0f), (Quarter(15f), 15f), (175f, 0f));
// A penalty zone on the grass inside the 25 m corner, half way round it.
circuit.AddPenaltyZone(175f + Quarter(60f) + 120f + Quarter(25f) * 0.5f, Circuit.TarmacLeft + Circuit.KerbWidth + 2f, 12f, 4f);

var ai = new RacerAiManager(Cars, Laps);
for (int k = 0; k < Cars; k++)
    ai.AddCar(101 + k, circuit.Path, circuit.Car($"Car {k + 1}", 45f - 6f * k, k % 2 == 0 ? 1.5f : -1.5f),
              k % 3 == 2 ? RacerAiMode.Circle : RacerAiMode.Fast, 0.95f - 0.05f * k, 0f);

var hints = Enumerable.Repeat(-1, Cars).ToArray();
var last = new float[Cars];
float hardest = 0f;
for (int frame = 1; Time.time < TimeLimit; frame++)
{
    ai.Update(Dt);
    var where = new (float s, float d)[Cars];
    for (int i = 0; i < Cars; i++) where[i] = circuit.Locate(ai.allVehicle2DVectors[i].position, ref hints[i]);
    for (int i = 0; i < Cars; i++)
    {
        float speed = ai.allVehicle2DVectors[i].velocity.magnitude;
        if (ParticipationManager.Instance.HasFinished(ai.allIds[i])) hardest = MathF.Max(hardest, (last[i] - speed) / Dt);
        last[i] = speed;
    }
    if (frame % 60 == 0)
        Console.WriteLine($"t={Time.time,4:0} s |" + string.Concat(Enumerable.Range(0, Cars).Select(i =>
            $" {ai.LapsDone(i)} {ai.allVehicle2DVectors[i].velocity.magnitude,4:0.0} {where[i].d,4:0.0} {ai.allControlValues[i].throttle:0.0}/{ai.allControlValues[i].brake:0.0} |")));
    // Done once every car has finished and then driven its cool-down lap or come to a stop.
    if (Enumerable.Range(0, Cars).All(i => ParticipationManager.Instance.HasFinished(ai.allIds[i])
            && (ai.LapsDone(i) > Laps || ai.allVehicle2DVectors[i].velocity.magnitude < 0.1f)))
        break;
}
Console.WriteLine($"Race over at {Time.time:0} s: hardest deceleration of a finished car after its finish {hardest:0.0} m/s²");

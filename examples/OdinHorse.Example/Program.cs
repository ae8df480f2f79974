// Plays the host: builds the placeholder bundle, starts the mod as BepInEx does, wakes the game, seats a
// player on the horse and gives a jump and a sword swing from the saddle.
using System;
using OdinHorse.Example;
using UnityEngine;
using UnityEngine.Rendering;

SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
World.Start();
World.WakeGame();
World.WakeAudio("Master", "Master/SFX");

Player player = World.SpawnPlayer();
Player.m_localPlayer = player;
Sadle horse = World.SpawnMount();
World.Seat(player, horse);
World.Frame(player);
Console.WriteLine($"Seated on {horse.GetCharacter().name}; the animator runs '{player.m_animator.runtimeAnimatorController!.name}'.");

player.SetControls(false, false, false, false, jump: true);
Console.WriteLine($"Jump: the horse rises at {horse.GetCharacter().GetVelocity().y} m/s, saddle stamina {horse.m_stamina}, the rider stays seated: {player.IsAttached()}.");

player.m_rightItem = World.Weapon("swing_longsword");
player.SetControls(true, false, false, false, false);
World.Frame(player);
Console.WriteLine($"Sword swing from the saddle: attacking {player.InAttack()}, the animator runs '{player.m_animator.runtimeAnimatorController!.name}'.");

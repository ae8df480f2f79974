/*
 * Checks that a seated rider's jump input lifts the horse instead of the rider, both when the
 * rider's machine owns the horse and when it must reach the owner's copy by RPC. It also checks
 * that the horse does not jump in the air, when short of stamina, when the feature is switched
 * off, or on a mount named Lox(Clone).
 */
using OdinHorse.Example;
using Xunit;

namespace OdinHorse.Tests;

public sealed class HorseJumpTests(Game game) : GameTest(game)
{
	[Fact]
	public void RiderJumpMakesTheHorseJumpOnItsOwnerOrByRpc()
	{
		(Player rider, Sadle horse) = Ride();
		HorseJump.JumpForce.Value = 9f;
		Controls(rider, jump: true);
		// The force is raised only after the jump, and the horse rises at 9, not 12, so the value
		// is read at the moment of the jump.
		HorseJump.JumpForce.Value = 12f;
		Assert.Equal(9f, horse.GetCharacter().GetVelocity().y);
		Assert.Equal(horse.m_maxStamina - HorseJump.JumpStamina.Value, horse.m_stamina);
		Assert.Equal(0f, rider.GetVelocity().y);

		// The rider's machine does not own the horse: its copy asks the owner's copy.
		Sadle owned = World.SpawnMount();
		Sadle copy = World.SpawnMount(2, owned.m_nview.GetZDO());
		Player remote = World.SpawnPlayer(2);
		World.Seat(remote, copy);
		Controls(remote, jump: true);
		Assert.Equal(12f, owned.GetCharacter().GetVelocity().y);
		Assert.True(owned.m_stamina < owned.m_maxStamina);
		Assert.Equal(0f, copy.GetCharacter().GetVelocity().y);
		Assert.Equal(copy.m_maxStamina, copy.m_stamina);
	}

	[Fact]
	public void NoHorseJumpInTheAirShortOfStaminaSwitchedOffOrOnAnotherMount()
	{
		(Player rider, Sadle horse) = Ride();
		horse.GetCharacter().m_groundContact = false;
		Controls(rider, jump: true);
		horse.GetCharacter().m_groundContact = true;
		// Stamina exactly equal to JumpStamina is expected not to be enough for a jump.
		horse.m_stamina = HorseJump.JumpStamina.Value;
		Controls(rider, jump: true);
		Assert.Equal(0f, horse.GetCharacter().GetVelocity().y);
		Assert.Equal(0f, rider.GetVelocity().y);

		horse.m_stamina = horse.m_maxStamina;
		HorseJump.Enabled.Value = false;
		Controls(rider, jump: true);
		HorseJump.Enabled.Value = true;
		Assert.Equal(0f, horse.GetCharacter().GetVelocity().y);
		// With the feature switched off, the input falls through to the rider's own jump.
		Assert.Equal(rider.m_jumpForce, rider.GetVelocity().y);

		Player other = World.SpawnPlayer();
		Sadle lox = World.SpawnMount();
		lox.GetCharacter().name = "Lox(Clone)";
		World.Seat(other, lox);
		Controls(other, jump: true);
		Assert.Equal(0f, lox.GetCharacter().GetVelocity().y);
		Assert.Equal(other.m_jumpForce, other.GetVelocity().y);
	}
}

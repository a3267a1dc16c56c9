/*
 * Checks the damage number shown when a fresh character is hit for 10 with a backstab bonus of 3.
 * Texts records each damage text as type and text, checks that each sits at the hit point, and
 * clears the list so the next call starts empty. The player's hit on an unalerted victim reads
 * Bonus 30 (x3), that is 10 times 3. An alerted victim shows a plain 10, and another attacker or
 * the setting off shows a plain 30.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ImprovedCrossbows.Tests
{
    public class SneakAttackTests : World
    {
        private static readonly Vector3 Point = new Vector3(1f, 2f, 3f);

        private static string[] Texts(Character attacker, bool alerted = false)
        {
            Character victim = new GameObject("Victim").AddComponent<Character>();
            victim.m_alerted = alerted;
            victim.Damage(new HitData { m_damage = 10f, m_backstabBonus = 3f, m_point = Point, m_attacker = attacker.GetZDOID() });
            string[] texts = DamageText.instance.m_texts.Select(t => $"{t.type} {t.text}").ToArray();
            Assert.All(DamageText.instance.m_texts, t => Assert.Equal(Point, t.pos));
            DamageText.instance.m_texts.Clear();
            return texts;
        }

        [Fact]
        public void PlayersSneakAttackShowsOneBigNumberWithTheMultiplier()
        {
            Assert.Equal(new[] { "Bonus 30 (x3)" }, Texts(player));
        }

        [Fact]
        public void PlainNumberForAnAlertedVictimAnotherAttackerOrWithTheSettingOff()
        {
            Assert.Equal(new[] { "Normal 10" }, Texts(player, alerted: true));
            Assert.Equal(new[] { "Normal 30" }, Texts(new GameObject("Wolf").AddComponent<Character>()));

            Set("BigSneakAttackNumbers", false);
            Assert.Equal(new[] { "Normal 30" }, Texts(player));
        }
    }
}

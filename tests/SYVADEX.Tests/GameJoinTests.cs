/*
 * Checks how DamageSourceResolver turns a hit's force and cause into a direction when no scoped
 * source is given.
 */
using SYVADEX;
using UnityEngine;
using Xunit;

namespace SYVADEX.Tests
{
    public class DamageSourceResolverTests
    {
        [Fact]
        public void WithoutAScopedSourceTheHitComesFromAgainstTheForce()
        {
            // A force along +z gives a source along -z, opposite the push.
            Assert.Equal(new Vector3(0f, 0f, -2f),
                DamageSourceResolver.Resolve(null, new Vector3(0f, 0f, 5f), CauseOfDeath.Mauling, Vector3.zero));
        }

        [Fact]
        public void AFallHasNoDirection()
        {
            // A Gravity cause yields null, not a direction.
            Assert.Null(DamageSourceResolver.Resolve(null, new Vector3(0f, -9f, 0f), CauseOfDeath.Gravity, Vector3.zero));
        }
    }
}

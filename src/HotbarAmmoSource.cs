using System;
using System.Reflection;

namespace SYVADEX
{
    /// <summary>
    /// The hotbar ammo source, with the item and icon types left open.
    /// <see cref="HotbarAmmoProvider"/> fixes them at the game's <c>GrabbableObject</c> and
    /// its <c>Sprite</c>.
    /// </summary>
    internal sealed class HotbarAmmoSource<TItem, TIcon> where TItem : class where TIcon : class
    {
        internal const string MethodName = "TryGetHotbarAmmo";
        internal const string SpareName = "TryGetHotbarSpare";
        internal const string PullName = "TryGetHotbarPull";
        internal const string ThrowableName = "TryGetHotbarThrowable";
        internal const string KeysName = "TryGetHotbarKeys";

        /// <summary>
        /// Bit order must follow MemberNames, because the registration log shifts by each name's
        /// index.
        /// </summary>
        internal const int AmmoBit = 1 << 0;
        internal const int SpareBit = 1 << 1;
        internal const int PullBit = 1 << 2;
        internal const int ThrowableBit = 1 << 3;
        internal const int KeysBit = 1 << 4;

        /// <summary>Bits 1 to 4: the optional members the readout stands on.</summary>
        internal const int ReadoutBits = SpareBit | PullBit | ThrowableBit | KeysBit;

        /// <summary>
        /// Reflection sees an out int as a by-ref int, so GetMethod only matches with these types.
        /// </summary>
        private static readonly Type IntOut = typeof(int).MakeByRefType();

        private static readonly Type[] TwoNumbers = { typeof(TItem), IntOut, IntOut };
        private static readonly Type[] OneNumber = { typeof(TItem), IntOut };

        /// <summary>
        /// Throwable and keys take no item, so one answer serves the whole frame rather than a
        /// slot.
        /// </summary>
        private static readonly Type[] Throwable =
        {
            typeof(TIcon).MakeByRefType(), IntOut, typeof(bool).MakeByRefType()
        };

        private static readonly Type[] Keys =
        {
            typeof(string).MakeByRefType(), typeof(string).MakeByRefType()
        };

        internal static readonly string[] MemberNames =
        {
            MethodName, SpareName, PullName, ThrowableName, KeysName
        };

        private object _provider;
        private HotbarAmmoRead<TItem> _read;
        private HotbarSpareRead<TItem> _spare;
        private HotbarAmmoRead<TItem> _pull;
        private HotbarThrowableRead<TIcon> _throwable;
        private HotbarKeysRead _keys;
        private int _threw;

        private readonly Action<object, string, Exception> _firstThrow;

        /// <param name="firstThrow">
        /// Runs once per member the provider throws from, until a provider registers or the
        /// source is reset. May be null.
        /// </param>
        internal HotbarAmmoSource(Action<object, string, Exception> firstThrow = null)
        {
            _firstThrow = firstThrow;
        }

        /// <summary>
        /// Only the ammo member decides registration; the optional ones may all be missing.
        /// </summary>
        internal bool IsRegistered => _read != null;

        /// <summary>
        /// Bumped by every register and every reset; a throw is not a change. Caches compare
        /// it to know when to read again.
        /// </summary>
        internal int Version { get; private set; }

        /// <summary>
        /// The members bound right now, one bit each, <see cref="MethodName"/> first. The
        /// registration log reads the gaps.
        /// </summary>
        internal int BoundMembers => (_read != null ? AmmoBit : 0) | (_spare != null ? SpareBit : 0)
            | (_pull != null ? PullBit : 0) | (_throwable != null ? ThrowableBit : 0)
            | (_keys != null ? KeysBit : 0);

        /// <summary>
        /// Whether every member in <see cref="ReadoutBits"/> is bound.
        /// </summary>
        internal bool BindsReadout => (BoundMembers & ReadoutBits) == ReadoutBits;

        internal bool Register(object provider)
        {
            // Bound first and alone: on failure no field is touched.
            var read = Bind<HotbarAmmoRead<TItem>>(provider, MethodName, TwoNumbers);
            if (read == null)
            {
                return false;
            }

            _provider = provider;
            _read = read;
            // Every optional member is rebound from the new provider, so one it lacks becomes null
            // rather than keeping the old provider's delegate.
            _spare = Bind<HotbarSpareRead<TItem>>(provider, SpareName, OneNumber);
            _pull = Bind<HotbarAmmoRead<TItem>>(provider, PullName, TwoNumbers);
            _throwable = Bind<HotbarThrowableRead<TIcon>>(provider, ThrowableName, Throwable);
            _keys = Bind<HotbarKeysRead>(provider, KeysName, Keys);
            // Clears the throw bits so the new provider's first throw per member is logged again.
            _threw = 0;
            // Caches compare Version, so a registration mid-frame is read again within that same
            // frame.
            Version++;
            return true;
        }

        internal void Unregister(object provider)
        {
            // Only the current one: a mod unloading must not silence its replacement.
            if (_provider == null || _provider != provider)
            {
                return;
            }

            Reset();
        }

        internal void Reset()
        {
            _provider = null;
            _read = null;
            _spare = null;
            _pull = null;
            _throwable = null;
            _keys = null;
            _threw = 0;
            // Bumped even when nothing was bound, so any reset forces caches to read again.
            Version++;
        }

        /// <summary>
        /// The magazine count from the current provider, for the item in hand, <c>false</c> when
        /// no provider is registered, when the provider declines, or when it throws. The first
        /// throw per member is reported through the first-throw callback.
        /// </summary>
        internal bool TryRead(TItem item, out int rounds, out int capacity)
        {
            // Read into a local so the null test and the call use the same delegate.
            var read = _read;
            if (read != null && item != null)
            {
                try
                {
                    // On a decline, values the provider wrote before returning false are discarded
                    // below.
                    if (read(item, out rounds, out capacity))
                    {
                        return true;
                    }
                }
                catch (Exception thrown)
                {
                    // Every throw counts as no answer; only the first per member is reported.
                    Threw(AmmoBit, MethodName, thrown);
                }
            }

            // Unregistered, declined and thrown all look the same to callers: false with zeros.
            rounds = capacity = 0;
            return false;
        }

        /// <summary>
        /// What the current provider sets beside the item, for the item in hand, <c>false</c>
        /// when none is registered, when it declines, or when it throws, the same three ways and
        /// the same treatment as <see cref="TryRead"/>.
        /// </summary>
        internal bool TryReadSpare(TItem item, out int spare)
        {
            var read = _spare;
            if (read != null && item != null)
            {
                try
                {
                    if (read(item, out spare))
                    {
                        return true;
                    }
                }
                catch (Exception thrown)
                {
                    Threw(SpareBit, SpareName, thrown);
                }
            }

            spare = 0;
            return false;
        }

        /// <summary>
        /// What the current provider reads of a thing mid-load, for the item in hand, <c>false</c>
        /// when none is registered, when it declines, or when it throws, the same three ways and
        /// the same treatment as <see cref="TryRead"/>.
        /// </summary>
        internal bool TryReadPull(TItem item, out int landed, out int needed)
        {
            var read = _pull;
            if (read != null && item != null)
            {
                try
                {
                    if (read(item, out landed, out needed))
                    {
                        return true;
                    }
                }
                catch (Exception thrown)
                {
                    Threw(PullBit, PullName, thrown);
                }
            }

            landed = needed = 0;
            return false;
        }

        internal bool TryReadThrowable(out TIcon icon, out int count, out bool held)
        {
            var read = _throwable;
            // No item test here, since these members take no item.
            if (read != null)
            {
                try
                {
                    if (read(out icon, out count, out held))
                    {
                        return true;
                    }
                }
                catch (Exception thrown)
                {
                    Threw(ThrowableBit, ThrowableName, thrown);
                }
            }

            icon = null;
            count = 0;
            held = false;
            return false;
        }

        internal bool TryReadKeys(out string reload, out string throwKey)
        {
            var read = _keys;
            if (read != null)
            {
                try
                {
                    if (read(out reload, out throwKey))
                    {
                        return true;
                    }
                }
                catch (Exception thrown)
                {
                    Threw(KeysBit, KeysName, thrown);
                }
            }

            reload = throwKey = null;
            return false;
        }

        private void Threw(int member, string name, Exception thrown)
        {
            // One bit per member, the same layout as BoundMembers.
            if ((_threw & member) != 0)
            {
                return;
            }

            _threw |= member;
            _firstThrow?.Invoke(_provider, name, thrown);
        }

        private static TDelegate Bind<TDelegate>(object provider, string name, Type[] parameters)
            where TDelegate : Delegate
        {
            if (provider == null)
            {
                return null;
            }

            try
            {
                // Public instance members only; a static or non-public member of the same name is
                // never bound.
                MethodInfo method = provider.GetType().GetMethod(
                    name, BindingFlags.Instance | BindingFlags.Public, null, parameters, null);
                // The return type must be exactly bool.
                if (method == null || method.ReturnType != typeof(bool))
                {
                    return null;
                }

                // GetMethod matches on the written types, so a by-ref parameter must also be an
                // out one: a ref or in parameter is refused.
                ParameterInfo[] found = method.GetParameters();
                // Types alone cannot tell out from ref or in, so each by-ref parameter is also
                // checked for IsOut.
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (found[index].ParameterType != parameters[index]
                        || parameters[index].IsByRef && !found[index].IsOut)
                    {
                        return null;
                    }
                }

                // With throwOnBindFailure false, a delegate that cannot bind yields null rather
                // than an exception.
                return Delegate.CreateDelegate(typeof(TDelegate), provider, method, false) as TDelegate;
            }
            catch
            {
                // Any reflection failure counts the member as absent.
                return null;
            }
        }
    }
}

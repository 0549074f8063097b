using System;
using CrystalCommand.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    public static class FactionView
    {
        /// <summary>
        /// Faction が 0 で来た行を補正するため、アプリが差し込む解決関数。
        /// 未設定なら素の値を使う。
        /// </summary>
        public static Func<ViewEntityDto, Faction> Resolver { get; set; }

        /// <summary>
        /// ビュー行から Faction を返す。<see cref="Resolver"/> が無ければ素の <c>dto.Faction</c> と等しくなるため、
        /// 現行描画の挙動は変わらない。
        /// </summary>
        public static Faction Of(ViewEntityDto dto)
        {
            // A null row counts as Player.
            if (dto == null) return Faction.Player;
            // Faction が非ゼロなら素のまま・ゼロのときだけ解決関数に問い合わせる
            if (dto.Faction != Faction.Player || Resolver == null) return dto.Faction;
            // An exception from Resolver is swallowed and the row is treated as Player.
            try { return Resolver(dto); } catch { return Faction.Player; }
        }
    }
}

/*
 * Carries a wandering hero, a recruit callback, an auto-recruit flag and a dismissed-hero type
 * defaulting to CastAway.
 */
using System;
using UnityEngine;

namespace GameUI
{
	[Serializable]
	public class RecruitHeroPopupParameters : PopupParameters
	{
		public Hero wanderingHero;
		public Action<Hero, Hero, bool> recruitAction;
		public bool autoRecruitHeroOnAccept;
		public Hero.HeroType dismissedHeroType = Hero.HeroType.CastAway;
	}
}

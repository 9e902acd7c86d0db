using System;
using System.Collections.Generic;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class EngineTests
    {
        [Fact]
        public void PremiumPurchaseIsProtectedForTheHoursBoughtWithAOneHourMinimum()
        {
            var purchasedAt = new DateTime(2026, 8, 1, 12, 0, 0);
            var recordedHours = new Dictionary<string, int>(StringComparer.Ordinal) { ["six"] = 6 };
            int sixHourWindow = RelistEngine.ResolveAutoPremiumPurchaseHours(recordedHours, "six", 1);

            Assert.Equal(6, sixHourWindow);
            Assert.Equal(2, RelistEngine.ResolveAutoPremiumPurchaseHours(recordedHours, "unrecorded", 2));
            Assert.True(RelistEngine.IsAutoPremiumPurchaseProtected(purchasedAt.Ticks, purchasedAt.AddMinutes(359), sixHourWindow));
            Assert.False(RelistEngine.IsAutoPremiumPurchaseProtected(purchasedAt.Ticks, purchasedAt.AddHours(6), sixHourWindow));
            Assert.True(RelistEngine.IsAutoPremiumPurchaseProtected(purchasedAt.Ticks, purchasedAt.AddMinutes(59), 0));
            Assert.False(RelistEngine.IsAutoPremiumPurchaseProtected(0L, purchasedAt, 24));
        }

        [Fact]
        public void LoadingTheEnginePinsPurchaseHoursToPurchasesRecordedWithoutThem()
        {
            TestStorage.InitializeNewUser();
            AccountConfig config = AccountConfig.CreateDefaults(1)[0];
            config.AutoPremiumHours = 6;
            MacroState state = CreateStateFor(config);
            long purchased = new DateTime(2026, 8, 1, 12, 0, 0).Ticks;
            state.AutoPremiumPurchaseTicks["legacy"] = purchased;
            state.AutoPremiumPurchaseTicks["recorded"] = purchased;
            state.AutoPremiumPurchaseHours["recorded"] = 1;
            state.AutoPremiumPurchaseHours["orphan"] = 12;
            new StateStore(config.StateFileName).Save(state);

            using (new RelistEngine(config, _ => { }, _ => { }))
            {
            }

            MacroState saved = new StateStore(config.StateFileName).Load();
            Assert.Equal(6, saved.AutoPremiumPurchaseHours["legacy"]);
            Assert.Equal(1, saved.AutoPremiumPurchaseHours["recorded"]);
            Assert.False(saved.AutoPremiumPurchaseHours.ContainsKey("orphan"));
        }

        [Theory]
        [InlineData(13, 0, 0, "2026073013A")]
        [InlineData(13, 14, 59, "2026073013A")]
        [InlineData(13, 15, 0, "2026073013B")]
        [InlineData(13, 59, 59, "2026073013D")]
        [InlineData(14, 0, 0, "2026073014A")]
        public void UnhideAttemptsGetOneSlotPerQuarterHour(int hour, int minute, int second, string expected)
        {
            Assert.Equal(expected, RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, hour, minute, second)));
        }

        [Fact]
        public void MoneyQuantityMovesToTheCoarsestExactUnitAndFractionsAreRejected()
        {
            ListingTemplate manQuantity = MoneyTemplate("20000", "만");
            ListingTemplate fullWidth = MoneyTemplate("３０", "1");
            ListingTemplate fractional = MoneyTemplate("1.5", "만");

            Assert.True(RelistEngine.NormalizeMarketplaceMoneyQuantityUnit(manQuantity));
            Assert.Equal("억", manQuantity.GamemoneyUnit);
            Assert.Equal("2", manQuantity.Quantity);
            Assert.True(RelistEngine.NormalizeMarketplaceMoneyQuantityUnit(fullWidth));
            Assert.Equal("30", fullWidth.Quantity);
            Assert.False(RelistEngine.NormalizeMarketplaceMoneyQuantityUnit(fractional));
            Assert.Equal("1.5", fractional.Quantity);
            Assert.Equal("만", fractional.GamemoneyUnit);
        }

        [Fact]
        public void RegistrationValuesNeedAPositivePriceAndAnOrderedDivisionRange()
        {
            ListingTemplate general = MoneyTemplate("5", "1");
            general.Price = "1,000";
            ListingTemplate freeOfCharge = MoneyTemplate("5", "1");
            freeOfCharge.Price = "0";

            Assert.True(RelistEngine.HasValidRegistrationValues(general));
            Assert.False(RelistEngine.HasValidRegistrationValues(freeOfCharge));
            Assert.True(RelistEngine.HasValidRegistrationValues(DivisionTemplate("5", "10")));
            Assert.False(RelistEngine.HasValidRegistrationValues(DivisionTemplate("10", "5")));
        }

        [Fact]
        public void StartPreparationIsRefusedWithoutLoginAndForInquiryProfilesAndLeavesNoPlanOpen()
        {
            TestStorage.InitializeNewUser();
            using (var engine = new RelistEngine(AccountConfig.CreateDefaults(1)[0], _ => { }, _ => { }))
            using (var inquiryEngine = new RelistEngine(AccountConfig.CreatePremiumInquiryProfile(0), _ => { }, _ => { }))
            {
                var first = Assert.Throws<InvalidOperationException>(() => engine.BeginStartPreparationPlan());
                var second = Assert.Throws<InvalidOperationException>(() => engine.BeginStartPreparationPlan());
                var inquiry = Assert.Throws<InvalidOperationException>(() => inquiryEngine.BeginStartPreparationPlan());

                Assert.Contains("로그인", first.Message);
                Assert.Equal(first.Message, second.Message);
                Assert.Contains("검열 전용", inquiry.Message);
            }
        }

        [Fact]
        public void ClearingAnUnverifiedRegistrationLiftsTheStartBlockAndIsSaved()
        {
            TestStorage.InitializeNewUser();
            AccountConfig config = AccountConfig.CreateDefaults(1)[0];
            MacroState state = CreateStateFor(config);
            state.SubmittedUnverifiedRegistrations["5799|24525"] = new SubmittedUnverifiedRegistration
            {
                CatalogKey = "5799|24525",
                ServerName = "테스트서버"
            };
            new StateStore(config.StateFileName).Save(state);
            var log = new List<string>();

            using (var engine = new RelistEngine(config, log.Add, _ => { }))
            {
                Assert.False(engine.Start());
                Assert.Contains(log, line => line.Contains("상품등록 완료 여부"));
                log.Clear();

                engine.ClearSubmittedUnverifiedRegistrations(new[] { "5799|24525" });

                Assert.False(engine.Start());
                Assert.DoesNotContain(log, line => line.Contains("상품등록 완료 여부"));
            }
            Assert.Empty(new StateStore(config.StateFileName).Load().SubmittedUnverifiedRegistrations);
        }

        [Theory]
        [InlineData("아이디 또는 비밀번호가 일치하지 않습니다.", true)]
        [InlineData("비밀번호를 5회 이상 잘못 입력하셨습니다.", true)]
        [InlineData("존재하지 않는 아이디입니다.", true)]
        [InlineData("로그인 후 이용해 주세요.", false)]
        [InlineData("비밀번호를 변경한 지 90일이 지났습니다.", false)]
        [InlineData("", false)]
        public void OnlyRejectedCredentialAlertsBlockAutomaticLogin(string alert, bool rejected)
        {
            Assert.Equal(rejected, RelistEngine.IsCredentialRejectedMessage(alert));
        }

        private static MacroState CreateStateFor(AccountConfig config)
        {
            return new MacroState
            {
                MarketScopeKey = AccountMarketplaceScopeStore.BuildKey(new AccountMarketplaceScope
                {
                    GameName = config.MarketplaceGameName,
                    GameCode = config.MarketplaceGameCode,
                    TradeCategory = config.MarketplaceTradeCategory
                })
            };
        }

        private static ListingTemplate MoneyTemplate(string quantity, string unit)
        {
            return new ListingTemplate
            {
                GameCode = "5799",
                ServerCode = "24525",
                UserGoods = "money",
                GoodsType = "general",
                UserTitle = "테스트 상품",
                Quantity = quantity,
                GamemoneyUnit = unit,
                Price = "1000"
            };
        }

        private static ListingTemplate DivisionTemplate(string minimum, string maximum)
        {
            return new ListingTemplate
            {
                GameCode = "5799",
                ServerCode = "24525",
                UserGoods = "money",
                GoodsType = "division",
                UserTitle = "테스트 상품",
                QuantityMin = minimum,
                QuantityMax = maximum,
                DivisionUnit = "1",
                DivisionPrice = "100"
            };
        }
    }
}

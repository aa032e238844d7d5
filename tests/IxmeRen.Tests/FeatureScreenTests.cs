/*
 * Runs the quiz, certificate exam and recruitment flows through ApiClient.FeatureRequestAsync
 * under the launcher route prefix. Call adds that prefix and sends an empty object when no body is
 * given. SitExam starts an exam and answers every question either from a fixed key or with a wrong
 * choice. It then submits under the attempt key that the start call returned. Several tests sign
 * in a second account after the first, so they depend on the hub's seeded accounts, postings and
 * seed resume.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>
    /// The launcher's quiz, certificate and recruitment screens, through ApiClient.FeatureRequestAsync
    /// with the paths those screens use, against the hub stand-in.
    /// </summary>
    public class FeatureScreenTests : IDisposable
    {
        private const string Launcher = "/wp-json/simsub/v1/launcher/";
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly ApiClient _api = new ApiClient();

        public FeatureScreenTests() { TestSupport.Prepare(); }

        public void Dispose() { _api.Dispose(); }

        /// <summary>
        /// A missing body becomes an empty object, so every call sends a JSON body.
        /// </summary>
        private Task<Dictionary<string, object>> Call(UserSession session, string path, Dictionary<string, object> body = null)
        {
            return _api.FeatureRequestAsync(Launcher + path, session, body ?? new Dictionary<string, object>(), None);
        }

        private async Task<Dictionary<string, object>> SitExam(UserSession session, string certificateId, bool right)
        {
            // The attemptKey in the start reply ties the submission to this sitting, so the submit
            // call must use the same session's exam.
            var exam = await Call(session, "certificates/exams/start", new Dictionary<string, object> { { "certificateId", certificateId } });
            var answers = new Dictionary<string, object>();
            // The stand-in's papers put the right answers at 1, 0, 1 for this exam and 1 for the other.
            int[] key = certificateId == "substation-duty" ? new[] { 1, 0, 1 } : new[] { 1 };
            var questions = Json.Array(Json.Value(exam, "questions"));
            // Answers are keyed by each question's id in the order the exam returns them. Choice 2
            // serves as the wrong answer for every question.
            for (int i = 0; i < questions.Count; i++) answers[Json.String(Json.Object(questions[i]), "id")] = right ? key[i] : 2;
            return await Call(session, "certificates/exams/submit", new Dictionary<string, object> { { "attemptKey", Json.String(exam, "attemptKey") }, { "answers", answers } });
        }

        [Fact]
        public async Task KnowledgeQuizScoresAnswersAndItsIncomeIsClaimed()
        {
            UserSession session = TestSupport.FreshSession(_api, "gridplayer", "correct-horse");
            var questions = Json.Array(Json.Value(await Call(session, "quiz/questions"), "questions"));
            Assert.Equal(3, questions.Count);
            // q1 answered with 0 is correct and q2 answered with 0 is wrong. Even the wrong reply
            // reports the pending voucher balance, 10.
            var right = await Call(session, "quiz/answer", new Dictionary<string, object> { { "questionId", "q1" }, { "answer", 0 } });
            Assert.True(Json.Bool(right, "correct"));
            var wrong = await Call(session, "quiz/answer", new Dictionary<string, object> { { "questionId", "q2" }, { "answer", 0 } });
            Assert.False(Json.Bool(wrong, "correct"));
            Assert.Equal(10m, Convert.ToDecimal(Json.Value(wrong, "pendingGridVoucherBalance")));

            // Claiming moves the pending balance into the revenue wallet, so afterwards pending
            // reads "0" and the wallet balance is 42.5.
            await _api.ClaimQuizIncomeAsync(session, None);
            PlayerData player = await _api.GetPlayerDataAsync(session, None);
            Assert.Equal("0", player.PendingGridVoucherBalance);
            Assert.Equal(42.5m, player.RevenueWallet.Balance);
        }

        [Fact]
        public async Task APassedExamLetsTheHolderApplyAndBeHired()
        {
            UserSession shopper = TestSupport.FreshSession(_api, "shopper", "shop-pass");
            // Passing substation-duty leaves exactly one valid certificate, which is what lets the
            // applicant apply to a posting.
            var result = await SitExam(shopper, "substation-duty", true);
            Assert.True(Json.Bool(result, "passed"));
            var my = await Call(shopper, "recruitment/my");
            Assert.True(Json.Bool(Json.Object(Assert.Single(Json.Array(Json.Value(my, "certificates")))), "valid"));

            // The market lists two postings, and post-1 is the one applied to.
            var market = await Call(shopper, "recruitment/market/postings", new Dictionary<string, object> { { "perPage", 30 }, { "page", 1 } });
            Assert.Equal(2, Json.Int(market, "total"));
            await Call(shopper, "recruitment/applications/apply", new Dictionary<string, object> { { "postingKey", "post-1" } });
            var application = Json.Object(Assert.Single(Json.Array(Json.Value(await Call(shopper, "recruitment/my"), "myApplications"))));
            Assert.Equal("pending", Json.String(application, "status"));

            // The posting belongs to the gridplayer account. It sees the application in its
            // incoming list and accepts it by the application key.
            UserSession owner = await _api.LoginAsync("gridplayer", "correct-horse", false, true, "1.0.0", None);
            var incoming = Json.Object(Assert.Single(Json.Array(Json.Value(await Call(owner, "recruitment/my"), "incomingApplications"))));
            await Call(owner, "recruitment/applications/decide", new Dictionary<string, object> { { "applicationKey", Json.String(incoming, "applicationKey") }, { "decision", "accept" } });
            // Acceptance shows on the applicant's side as one active employment record that names
            // the hiring company.
            var job = Json.Object(Assert.Single(Json.Array(Json.Value(await Call(shopper, "recruitment/my"), "employment"))));
            Assert.Equal("active", Json.String(job, "status"));
            Assert.Equal("东城电网公司", Json.String(Json.Object(Json.Value(job, "company")), "companyName"));
        }

        [Fact]
        public async Task ACompanyWithdrawsTheOfferItSentFromItsIncomingList()
        {
            UserSession owner = TestSupport.FreshSession(_api, "gridplayer", "correct-horse");
            // The company side can also start the exchange: an offer to the seed resume appears in
            // the company's own incoming list with kind "offer".
            await Call(owner, "recruitment/applications/offer", new Dictionary<string, object> { { "postingKey", "post-1" }, { "resumeKey", "CV-seed" } });
            var offer = Json.Object(Assert.Single(Json.Array(Json.Value(await Call(owner, "recruitment/my"), "incomingApplications"))));
            Assert.Equal("offer", Json.String(offer, "kind"));
            // After withdrawing by that key, the resume's owner, signed in as usagetester, sees
            // one received entry with status withdrawn.
            await Call(owner, "recruitment/applications/withdraw", new Dictionary<string, object> { { "applicationKey", Json.String(offer, "applicationKey") } });

            UserSession applicant = await _api.LoginAsync("usagetester", "usage-pass", false, true, "1.0.0", None);
            var received = Json.Object(Assert.Single(Json.Array(Json.Value(await Call(applicant, "recruitment/my"), "myApplications"))));
            Assert.Equal("withdrawn", Json.String(received, "status"));
        }

        [Fact]
        public async Task AFailedExamGivesNoCertificateAndApplyingWithoutOneIsRefused()
        {
            UserSession shopper = TestSupport.FreshSession(_api, "shopper", "shop-pass");
            // With every answer wrong, passed is false and the reply's certificate value is null.
            var result = await SitExam(shopper, "line-patrol", false);
            Assert.False(Json.Bool(result, "passed"));
            Assert.Null(Json.Object(Json.Value(result, "certificate")));
            // Applying without a certificate fails with certificate_required and leaves no
            // application in the applicant's list.
            var refused = await Assert.ThrowsAsync<ApiException>(() => Call(shopper, "recruitment/applications/apply", new Dictionary<string, object> { { "postingKey", "post-2" } }));
            Assert.Equal("certificate_required", refused.ApiCode);
            Assert.Empty(Json.Array(Json.Value(await Call(shopper, "recruitment/my"), "myApplications")));
        }
    }
}

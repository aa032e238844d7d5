// Part of HubStandIn, the plain stand-in for the launcher hub: the knowledge quiz, the position
// certificate exams and the recruitment market, answered from hub-data.json and what earlier
// requests changed. Nothing here is the real server's logic; it keeps just enough state that an
// action changes what the next list shows.
using System.Text.Json.Nodes;

sealed class Refusal(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

sealed class Features(JsonObject data, Func<string, Account?> find)
{
    private readonly JsonObject _recruitment = data["recruitment"]!.AsObject();
    private readonly List<JsonObject> _applications = new();
    private readonly List<JsonObject> _contracts = new();
    private readonly Dictionary<string, JsonObject> _attempts = new();
    private int _serial;

    private IEnumerable<JsonObject> Companies => _recruitment["companies"]!.AsArray().Select(c => c!.AsObject());
    private IEnumerable<JsonObject> Postings => _recruitment["postings"]!.AsArray().Select(p => p!.AsObject());
    private IEnumerable<JsonObject> Resumes => _recruitment["resumes"]!.AsArray().Select(r => r!.AsObject());
    private static string Now => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    private string Next(string prefix) => $"{prefix}-{++_serial:D4}";

    private static JsonObject Find(IEnumerable<JsonObject> rows, string key, string? value) =>
        rows.FirstOrDefault(r => (string?)r[key] == value) ?? throw new Refusal(404, "not_found", "记录不存在");

    private static string Text(JsonObject body, string name) => (string?)body[name] ?? string.Empty;

    // The grid knowledge quiz: each right answer adds its reward to the pending quiz income once.
    public JsonObject Quiz(Account account, string action, JsonObject body)
    {
        JsonObject quiz = data["quiz"]!.AsObject();
        if (action == "questions")
            return new JsonObject
            {
                ["rewardPerCorrect"] = quiz["rewardPerCorrect"]!.DeepClone(),
                ["questions"] = new JsonArray(quiz["questions"]!.AsArray().Select(q => (JsonNode)new JsonObject
                {
                    ["id"] = q!["id"]!.DeepClone(), ["text"] = q["text"]!.DeepClone(), ["options"] = q["options"]!.DeepClone(),
                    ["answered"] = account.AnsweredQuestions.Contains((string)q["id"]!)
                }).ToArray())
            };
        if (action != "answer") throw new Refusal(404, "not_found", "未知的答题请求");
        JsonObject question = Find(quiz["questions"]!.AsArray().Select(q => q!.AsObject()), "id", Text(body, "questionId"));
        bool correct = (int?)body["answer"] == (int)question["answer"]!;
        bool first = account.AnsweredQuestions.Add((string)question["id"]!);
        decimal reward = correct && first ? (decimal)quiz["rewardPerCorrect"]! : 0m;
        account.Pending += reward;
        return new JsonObject
        {
            ["correct"] = correct, ["reward"] = reward, ["explanation"] = question["explanation"]!.DeepClone(),
            ["pendingGridVoucherBalance"] = account.Pending
        };
    }

    // Position certificate exams: a score at or above the pass mark gives the certificate.
    public JsonObject Certificates(Account account, string action, JsonObject body)
    {
        var exams = data["certificates"]!.AsArray().Select(e => e!.AsObject()).ToList();
        if (action == "exams")
            return new JsonObject
            {
                ["items"] = new JsonArray(exams.Select(e => (JsonNode)new JsonObject
                {
                    ["certificateId"] = e["certificateId"]!.DeepClone(), ["name"] = e["name"]!.DeepClone(), ["passScore"] = e["passScore"]!.DeepClone(),
                    ["questionCount"] = e["questions"]!.AsArray().Count,
                    ["certificate"] = account.Certificates.FirstOrDefault(c => (string?)c["certificateId"] == (string?)e["certificateId"])?.DeepClone()
                }).ToArray()),
                ["certificates"] = new JsonArray(account.Certificates.Select(c => c.DeepClone()).ToArray())
            };
        if (action == "exams/start")
        {
            JsonObject exam = Find(exams, "certificateId", Text(body, "certificateId"));
            string attempt = Next("EXAM");
            _attempts[attempt] = new JsonObject { ["username"] = account.Username, ["certificateId"] = exam["certificateId"]!.DeepClone() };
            return new JsonObject
            {
                ["attemptKey"] = attempt, ["name"] = exam["name"]!.DeepClone(), ["passScore"] = exam["passScore"]!.DeepClone(),
                ["questions"] = new JsonArray(exam["questions"]!.AsArray().Select(q => (JsonNode)new JsonObject
                    { ["id"] = q!["id"]!.DeepClone(), ["text"] = q["text"]!.DeepClone(), ["options"] = q["options"]!.DeepClone() }).ToArray())
            };
        }
        if (action != "exams/submit") throw new Refusal(404, "not_found", "未知的考试请求");
        if (!_attempts.Remove(Text(body, "attemptKey"), out JsonObject? taken) || (string?)taken["username"] != account.Username)
            throw new Refusal(409, "attempt_invalid", "考试已提交或不存在，请重新开始");
        JsonObject sat = Find(exams, "certificateId", (string?)taken["certificateId"]);
        JsonArray questions = sat["questions"]!.AsArray();
        JsonObject answers = body["answers"] as JsonObject ?? new JsonObject();
        int right = questions.Count(q => (int?)answers[(string)q!["id"]!] == (int)q["answer"]!);
        int score = right * 100 / questions.Count;
        bool passed = score >= (int)sat["passScore"]!;
        JsonObject? certificate = null;
        if (passed)
        {
            account.Certificates.RemoveAll(c => (string?)c["certificateId"] == (string?)sat["certificateId"]);
            certificate = new JsonObject
            {
                ["certificateId"] = sat["certificateId"]!.DeepClone(), ["name"] = sat["name"]!.DeepClone(), ["certificateNo"] = Next("CERT"),
                ["score"] = score, ["valid"] = true, ["issuedAtUtc"] = Now
            };
            account.Certificates.Add(certificate);
        }
        return new JsonObject { ["score"] = score, ["passed"] = passed, ["certificate"] = certificate?.DeepClone() };
    }

    // The recruitment market: postings and resumes in pages, the account's own view, and its actions.
    public JsonObject Recruitment(Account account, string action, JsonObject body)
    {
        string me = account.Username;
        switch (action)
        {
            case "catalog":
                return _recruitment["catalog"]!.DeepClone().AsObject();
            case "my":
                return My(account);
            case "market/postings":
                return Page(Postings.Where(p => (string?)p["status"] == "open").Select(PostingView), body);
            case "market/resumes":
                return Page(Resumes.Where(r => (string?)r["visibility"] != "hidden").Select(ResumeView), body);
            case "applications/apply":
            {
                JsonObject posting = Find(Postings, "postingKey", Text(body, "postingKey"));
                if ((string?)posting["status"] != "open") throw new Refusal(409, "posting_closed", "该岗位已停止招聘");
                if (Owner(posting) == me) throw new Refusal(409, "own_posting", "不能应聘自己单位的岗位");
                if (!account.Certificates.Any(c => (string?)c["certificateId"] == (string?)posting["requiredCertificateId"] && (bool)c["valid"]!))
                    throw new Refusal(403, "certificate_required", "未持有该岗位要求的有效证书");
                if (_applications.Any(a => (string?)a["applicant"] == me && (string?)a["postingKey"] == (string?)posting["postingKey"] && (string?)a["status"] == "pending"))
                    throw new Refusal(409, "duplicate", "已应聘该岗位，请等待审核");
                _applications.Add(new JsonObject { ["applicationKey"] = Next("APP"), ["kind"] = "apply", ["status"] = "pending", ["postingKey"] = posting["postingKey"]!.DeepClone(), ["applicant"] = me, ["createdAtUtc"] = Now });
                break;
            }
            case "applications/offer":
            {
                JsonObject posting = Find(Postings, "postingKey", Text(body, "postingKey"));
                JsonObject resume = Find(Resumes, "resumeKey", Text(body, "resumeKey"));
                if (Owner(posting) != me || (string?)posting["status"] != "open") throw new Refusal(403, "not_owner", "只能用本单位招聘中的岗位发出邀约");
                _applications.Add(new JsonObject { ["applicationKey"] = Next("APP"), ["kind"] = "offer", ["status"] = "pending", ["postingKey"] = posting["postingKey"]!.DeepClone(), ["applicant"] = resume["username"]!.DeepClone(), ["createdAtUtc"] = Now });
                break;
            }
            case "applications/decide":
            case "applications/withdraw":
            {
                JsonObject application = Find(_applications, "applicationKey", Text(body, "applicationKey"));
                JsonObject posting = Find(Postings, "postingKey", (string?)application["postingKey"]);
                bool byApplicant = (string?)application["kind"] == "apply";
                // Whoever started a request withdraws it; the other side answers it.
                string starter = byApplicant ? (string)application["applicant"]! : Owner(posting);
                string answerer = byApplicant ? Owner(posting) : (string)application["applicant"]!;
                if ((string?)application["status"] != "pending" || (action == "applications/withdraw" ? starter : answerer) != me)
                    throw new Refusal(403, "not_allowed", "无权处理此申请");
                if (action == "applications/withdraw") application["status"] = "withdrawn";
                else if (Text(body, "decision") != "accept") application["status"] = "rejected";
                else
                {
                    application["status"] = (string?)application["kind"] == "renewal" ? "accepted" : "hired";
                    if ((string?)application["kind"] != "renewal") Hire(posting, (string)application["applicant"]!);
                    else
                    {
                        JsonObject renewed = Find(_contracts, "contractNo", (string?)application["contractNo"]);
                        renewed["contractMonths"] = (int)renewed["contractMonths"]! + (int)application["renewalMonths"]!;
                    }
                }
                break;
            }
            case "postings/close":
            {
                JsonObject posting = Find(Postings, "postingKey", Text(body, "postingKey"));
                if (Owner(posting) != me) throw new Refusal(403, "not_owner", "只能关闭本单位的招聘");
                posting["status"] = "closed";
                break;
            }
            case "contracts/resign":
            case "contracts/terminate":
            case "contracts/renew":
            {
                JsonObject contract = Find(_contracts, "contractNo", Text(body, "contractNo"));
                bool employee = action == "contracts/resign";
                if ((string?)contract["status"] != "active" || (employee ? (string?)contract["employee"] : Owner(contract)) != me)
                    throw new Refusal(403, "not_allowed", "无权处理此合同");
                if (action == "contracts/renew")
                    _applications.Add(new JsonObject { ["applicationKey"] = Next("APP"), ["kind"] = "renewal", ["status"] = "pending", ["postingKey"] = contract["postingKey"]!.DeepClone(), ["applicant"] = contract["employee"]!.DeepClone(), ["contractNo"] = contract["contractNo"]!.DeepClone(), ["renewalMonths"] = (int?)body["months"] ?? 36, ["createdAtUtc"] = Now });
                else contract["status"] = employee ? "resigned" : "terminated";
                break;
            }
            case "resume":
            {
                JsonObject resume = Resumes.FirstOrDefault(r => (string?)r["username"] == me) ?? AddResume(me);
                foreach (string key in new[] { "displayName", "headline", "intro", "expectedSalary", "visibility", "desiredPositions" }) resume[key] = body[key]?.DeepClone();
                break;
            }
            default:
                throw new Refusal(404, "not_found", "未知的招聘请求");
        }
        return new JsonObject { ["ok"] = true };
    }

    private JsonObject AddResume(string username)
    {
        var resume = new JsonObject { ["resumeKey"] = Next("CV"), ["username"] = username };
        _recruitment["resumes"]!.AsArray().Add(resume);
        return resume;
    }

    private string Owner(JsonObject row) => (string)Find(Companies, "companyId", (string?)row["companyId"])["ownerUsername"]!;

    private void Hire(JsonObject posting, string username)
    {
        Account? employee = find(username);
        _contracts.Add(new JsonObject
        {
            ["contractNo"] = Next("HT"), ["postingKey"] = posting["postingKey"]!.DeepClone(), ["companyId"] = posting["companyId"]!.DeepClone(),
            ["employee"] = username, ["employeeName"] = (string?)employee?.Data["displayName"] ?? username, ["positionName"] = posting["title"]!.DeepClone(),
            ["status"] = "active", ["monthlySalary"] = posting["monthlySalary"]!.DeepClone(), ["dailySalary"] = Math.Round((decimal)posting["monthlySalary"]! / 30m, 2),
            ["contractMonths"] = posting["contractMonths"]!.DeepClone(), ["startsAtUtc"] = Now, ["endsAtUtc"] = DateTime.UtcNow.AddDays(30 * (int)posting["contractMonths"]!).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["currentPeriodDutyGameDays"] = 0, ["currentPeriodAccruedWage"] = 0, ["totalPaid"] = 0, ["health"] = 100, ["hunger"] = 0, ["onDuty"] = false,
            ["absenceDeadlineUtc"] = DateTime.UtcNow.AddHours(72).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["absenceStrikes"] = 0, ["permissions"] = posting["permissions"]?.DeepClone() ?? new JsonArray()
        });
        posting["hiredCount"] = (int)posting["hiredCount"]! + 1;
        if ((int)posting["hiredCount"]! >= (int)posting["headcount"]!) posting["status"] = "filled";
    }

    private JsonObject My(Account account)
    {
        string me = account.Username;
        var mine = Companies.Where(c => (string?)c["ownerUsername"] == me).ToList();
        var mineIds = mine.Select(c => (string?)c["companyId"]).ToHashSet();
        return new JsonObject
        {
            ["certificates"] = new JsonArray(account.Certificates.Select(c => c.DeepClone()).ToArray()),
            ["employment"] = new JsonArray(_contracts.Where(c => (string?)c["employee"] == me).Select(ContractView).ToArray()),
            ["journal"] = new JsonArray(),
            ["companies"] = new JsonArray(mine.Select(c =>
            {
                JsonObject view = CompanyView(c);
                view["missionTitle"] = c["missionTitle"]?.DeepClone();
                view["dutyRestRooms"] = c["dutyRestRooms"]?.DeepClone();
                view["pendingJournalEntries"] = 0;
                view["postings"] = new JsonArray(Postings.Where(p => (string?)p["companyId"] == (string?)c["companyId"]).Select(p => (JsonNode)p.DeepClone()).ToArray());
                return (JsonNode)view;
            }).ToArray()),
            ["staff"] = new JsonArray(_contracts.Where(c => mineIds.Contains((string?)c["companyId"])).Select(ContractView).ToArray()),
            ["staffJournal"] = new JsonArray(),
            ["incomingApplications"] = new JsonArray(_applications.Where(a => mineIds.Contains((string?)Find(Postings, "postingKey", (string?)a["postingKey"])["companyId"])).Select(ApplicationView).ToArray()),
            ["myApplications"] = new JsonArray(_applications.Where(a => (string?)a["applicant"] == me).Select(ApplicationView).ToArray()),
            ["resume"] = Resumes.FirstOrDefault(r => (string?)r["username"] == me)?.DeepClone()
        };
    }

    private JsonObject CompanyView(JsonObject company)
    {
        int active = _contracts.Count(c => (string?)c["companyId"] == (string?)company["companyId"] && (string?)c["status"] == "active");
        return new JsonObject
        {
            ["companyName"] = company["companyName"]!.DeepClone(), ["ownerName"] = company["ownerName"]!.DeepClone(),
            ["activeEmployees"] = active, ["capacity"] = company["capacity"]!.DeepClone(),
            ["openSlots"] = Postings.Where(p => (string?)p["companyId"] == (string?)company["companyId"] && (string?)p["status"] == "open").Sum(p => (int)p["headcount"]! - (int)p["hiredCount"]!)
        };
    }

    private JsonNode PostingView(JsonObject posting)
    {
        JsonObject view = posting.DeepClone().AsObject();
        view["company"] = CompanyView(Find(Companies, "companyId", (string?)posting["companyId"]));
        return view;
    }

    private JsonNode ContractView(JsonObject contract)
    {
        JsonObject view = contract.DeepClone().AsObject();
        view["company"] = CompanyView(Find(Companies, "companyId", (string?)contract["companyId"]));
        return view;
    }

    private JsonNode ResumeView(JsonObject resume)
    {
        Account? owner = find((string)resume["username"]!);
        JsonObject? job = _contracts.FirstOrDefault(c => (string?)c["employee"] == (string?)resume["username"] && (string?)c["status"] == "active");
        JsonObject view = resume.DeepClone().AsObject();
        view["certificates"] = new JsonArray(owner?.Certificates.Select(c => c.DeepClone()).ToArray() ?? []);
        view["employment"] = new JsonObject { ["employed"] = job != null, ["currentPositionName"] = job?["positionName"]?.DeepClone(), ["totalDutyGameDays"] = 0 };
        return view;
    }

    private JsonNode ApplicationView(JsonObject application)
    {
        Account? applicant = find((string)application["applicant"]!);
        JsonObject view = application.DeepClone().AsObject();
        view["posting"] = Find(Postings, "postingKey", (string?)application["postingKey"]).DeepClone();
        view["applicant"] = new JsonObject
        {
            ["displayName"] = (string?)applicant?.Data["displayName"] ?? (string?)application["applicant"],
            ["certificates"] = new JsonArray(applicant?.Certificates.Select(c => c.DeepClone()).ToArray() ?? [])
        };
        return view;
    }

    private static JsonObject Page(IEnumerable<JsonNode> rows, JsonObject body)
    {
        var all = rows.ToList();
        int perPage = Math.Max(1, (int?)body["perPage"] ?? 30), page = Math.Max(1, (int?)body["page"] ?? 1);
        return new JsonObject { ["page"] = page, ["perPage"] = perPage, ["total"] = all.Count, ["items"] = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).ToArray()) };
    }
}

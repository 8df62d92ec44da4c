/*
 * Seeds demo hostel, mess, newspaper and related settings rows into the Education database, but
 * only once and only when students already exist. One context from the factory serves the whole
 * run. A local helper gives each entity its serial number and creation stamp, then saves it at
 * once, so its generated Id is ready for the rows that follow. The steps must run in order:
 * settings, fee categories, kitchens, hostels, rooms, then allotments from those rooms, and
 * out-passes and visitors from those allotments. Menus and meal counts are saved in batches.
 */
using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Demo;

/// <summary>
/// Demo seeding for the Education app: these rows live in the
/// Education database.
/// </summary>
public static partial class EducationDemoSeeder
{
    /// <summary>Returns true when demo data was written.</summary>
    public static async Task<bool> SeedHostelsIfEmptyAsync(
        IDbContextFactory<EducationDbContext> factory, DateTime today, string user)
    {
        // The context is disposed when the method returns, and every step below, including the
        // local Add helper, shares it.
        await using EducationDbContext context = await factory.CreateDbContextAsync();

        // Seed only once, and only over a school that already has students.
        if (await context.Hostels.AnyAsync() || !await context.Students.AnyAsync())
        {
            // Returns false both when hostels already exist and when there are no students, so a
            // false result does not say which case applied.
            return false;
        }

        // Truncated to midnight so every date below is midnight plus a fixed offset, for example
        // AddHours(10) gives 10:00 today.
        today = today.Date;
        // A single UTC timestamp is shared by every CreatedUtc and by the meal counts' UpdatedUtc.
        DateTime now = DateTime.UtcNow;

        // Each row takes the next serial number of its kind and is saved at once.
        async Task<T> Add<T>(T entity, string key, string prefix) where T : EduEntity
        {
            // The key names the kind of row and the prefix is passed with it to
            // SerialNumbers.NextAsync, so each kind of row gets its own numbering.
            entity.SerialNumber = await SerialNumbers.NextAsync(context, key, prefix);
            entity.CreatedUtc = now;
            entity.CreatedBy = user;
            context.Add(entity);
            // Saving per row lets EF Core fill in the generated key, which later rows read, as
            // with common.Id and hostel.Id.
            await context.SaveChangesAsync();
            return entity;
        }

        // ---- Settings: switch on the hostel, mess and canteen screens ----
        EduSettings? settings = await context.Settings.FirstOrDefaultAsync(s => s.Id == 1);
        // If the settings row with Id 1 is missing, a new one is added and the flags below are set
        // on it.
        if (settings == null)
        {
            settings = new EduSettings();
            context.Settings.Add(settings);
        }
        // Chained assignment: every flag on these two lines ends up true.
        settings.HostelsEnabled = settings.HostelOutPassEnabled = settings.HostelVisitorsEnabled = settings.MessEnabled = true;
        settings.WeeklyMenuEnabled = settings.MealCountEnabled = settings.HostelFeesEnabled = settings.NewspapersEnabled = settings.CanteenEnabled = true;
        settings.CanteenLocationCode = "CANTEEN";
        await context.SaveChangesAsync();

        // ---- Fee categories ----
        (string Code, string Name, FeeKind Kind)[] feeSeed =
        [
            ("HST", "Hostel room rent", FeeKind.Hostel),
            ("MES", "Mess fee", FeeKind.Mess),
        ];
        foreach ((string code, string name, FeeKind kind) in feeSeed)
        {
            // Fee categories are matched by Code, so a code that already exists is left as it is.
            if (!await context.FeeCategories.AnyAsync(c => c.Code == code))
            {
                await Add(new FeeCategory { Code = code, Name = name, Kind = kind }, "EduFeeCategory", "FC");
            }
        }

        // ---- Kitchens ----
        Kitchen common = await Add(new Kitchen
        {
            Code = "MAIN",
            Name = "Common kitchen",
            IsCommon = true,
            DiningHall = "Main dining hall",
            DiningSeats = 120,
            FoodType = "Veg and non-veg",
            InCharge = "R. Demo (mess manager)",
            Phone = "+91 98765 43380",
            MonthlyMessFee = 3200m,
        }, "EduKitchen", "KD");
        // IsCommon is not set here, so this kitchen keeps the property's default value.
        Kitchen girlsKitchen = await Add(new Kitchen
        {
            Code = "GHK",
            Name = "Girls' hostel kitchen",
            DiningHall = "Girls' hostel dining",
            DiningSeats = 40,
            FoodType = "Veg",
            InCharge = "S. Sample",
            Phone = "+91 98765 43381",
            MonthlyMessFee = 3000m,
        }, "EduKitchen", "KD");

        // ---- Hostels: the first teacher wardens the boys' hostel ----
        Teacher? warden = await context.Teachers
            .AsNoTracking()
            .OrderBy(t => t.Id)
            .FirstOrDefaultAsync();
        // With no teachers, WardenTeacherId is null and the name and phone fall back to
        // placeholders. Otherwise the lowest-Id teacher's name is used, and the placeholder phone
        // only if that teacher has no phone.
        Hostel boys = await Add(new Hostel
        {
            Code = "BH1",
            Name = "Boys hostel",
            For = HostelFor.Boys,
            Address = "Block A, behind the playground",
            WardenTeacherId = warden?.Id,
            WardenName = warden?.Name ?? "Mr. Demo",
            WardenPhone = warden?.Phone ?? "+91 98765 43382",
            KitchenId = common.Id,
            MonthlyRent = 2500m,
            InTime = "20:30",
        }, "EduHostel", "HS");
        // This hostel has no linked teacher, only a typed-in warden name and phone.
        Hostel girls = await Add(new Hostel
        {
            Code = "GH1",
            Name = "Girls hostel",
            For = HostelFor.Girls,
            Address = "Block B, near the library",
            WardenName = "Mrs. Sample",
            WardenPhone = "+91 98765 43383",
            KitchenId = girlsKitchen.Id,
            MonthlyRent = 2700m,
            InTime = "19:30",
        }, "EduHostel", "HS");

        // ---- Rooms ----
        List<HostelRoom> rooms = [];
        (Hostel Hostel, string Number, string Floor, string Type, int Beds, decimal Rent)[] roomSeed =
        [
            (boys, "101", "1", "Double", 2, 0m),
            (boys, "102", "1", "Triple", 3, 0m),
            (boys, "201", "2", "Single AC", 1, 3800m),
            (boys, "D1", "Ground", "Dormitory", 6, 2000m),
            (girls, "101", "1", "Double", 2, 0m),
            (girls, "102", "1", "Triple", 3, 0m),
            (girls, "201", "2", "Single AC", 1, 4000m),
        ];
        // The rooms list keeps roomSeed order: indexes 0 to 3 are boys' rooms 101, 102, 201 and
        // D1, and 4 to 6 are girls' rooms 101, 102 and 201. The bed queues below depend on these
        // positions.
        foreach ((Hostel hostel, string number, string floor, string type, int beds, decimal rent) in roomSeed)
        {
            rooms.Add(await Add(new HostelRoom
            {
                HostelId = hostel.Id,
                RoomNumber = number,
                Floor = floor,
                RoomType = type,
                Beds = beds,
                MonthlyRent = rent,
            }, "EduHostelRoom", "HR"));
        }

        // ---- Allotments: every third active student, while beds last ----
        List<Student> students = await context.Students
            .AsNoTracking()
            .Where(s => s.Status == StudentStatus.Studying)
            .OrderBy(s => s.Id)
            .ToListAsync();
        // Every allotment starts on the same date, 75 days before today.
        DateTime from = today.AddDays(-75);
        // The boys' queue offers 7 beds, though its rooms hold 2+3+1+6 = 12, so at most 7 boys are
        // allotted. Each tuple is a room and a bed number.
        Queue<(HostelRoom Room, int Bed)> boyBeds = new(new (HostelRoom, int)[]
        {
            (rooms[0], 1), (rooms[0], 2), (rooms[1], 1), (rooms[1], 2),
            (rooms[2], 1), (rooms[3], 1), (rooms[3], 2),
        });
        // The girls' queue offers 4 beds: two in 101, one in 102 and the single in 201.
        Queue<(HostelRoom Room, int Bed)> girlBeds = new(new (HostelRoom, int)[]
        {
            (rooms[4], 1), (rooms[4], 2), (rooms[5], 1), (rooms[6], 1),
        });
        List<HostelAllotment> stays = [];
        // Students are ordered by Id, so Ids 3, 6, 9 and so on are tried in turn. Only
        // Gender.Female draws from the girls' queue, and every other value draws from the boys'
        // queue.
        foreach (Student student in students.Where(s => s.Id % 3 == 0))
        {
            Queue<(HostelRoom Room, int Bed)> beds = student.Gender == Gender.Female ? girlBeds : boyBeds;
            if (beds.Count == 0)
            {
                // An empty queue skips only that student, so students of the other gender can
                // still be given beds.
                continue;
            }
            (HostelRoom room, int bed) = beds.Dequeue();
            // TakesMess is false for a room numbered "201", which is the Single AC room in both
            // hostels.
            stays.Add(await Add(new HostelAllotment
            {
                StudentId = student.Id,
                RoomId = room.Id,
                BedNumber = bed,
                FromDate = from,
                // The single AC rooms are let without mess.
                TakesMess = room.RoomNumber != "201",
            }, "EduHostelAllotment", "HA"));
        }

        // ---- Out-passes: one returned, one out today, one ahead ----
        if (stays.Count >= 3)
        {
            // All three out-passes need at least three allotments, otherwise none are written. The
            // first leaves six days ago at 16:00, is due back two days later at 18:00, and
            // returned at 17:00.
            DateTime weekend = today.AddDays(-6).AddHours(16);
            await Add(new OutPass
            {
                StudentId = stays[0].StudentId,
                Reason = "Going home for the weekend",
                Destination = "Demo Nagar",
                EscortName = "Father",
                OutAt = weekend,
                ExpectedBackAt = weekend.AddDays(2).AddHours(2),
                ReturnedAt = weekend.AddDays(2).AddHours(1),
                Status = OutPassStatus.Returned,
                ApprovedBy = "admin@school.example",
            }, "EduOutPass", "OP");
            // Leaves at 10:00 today and is due back at 14:00. ReturnedAt is not set, so the
            // student is still out.
            DateTime clinic = today.AddHours(10);
            await Add(new OutPass
            {
                StudentId = stays[1].StudentId,
                Reason = "Dentist appointment",
                Destination = "Sample Clinic",
                OutAt = clinic,
                ExpectedBackAt = clinic.AddHours(4),
                Status = OutPassStatus.Approved,
                ApprovedBy = "admin@school.example",
            }, "EduOutPass", "OP");
            // Status and ApprovedBy are not set here, so this pass keeps their defaults. It runs
            // from three days ahead at 15:00 to five days ahead at 18:00.
            await Add(new OutPass
            {
                StudentId = stays[2].StudentId,
                Reason = "Cousin's wedding",
                Destination = "Sample Town",
                OutAt = today.AddDays(3).AddHours(15),
                ExpectedBackAt = today.AddDays(5).AddHours(18),
            }, "EduOutPass", "OP");
        }

        // ---- Visitors ----
        string[] visitorNames = ["Mr. Demo Kumar", "Mrs. Sample Devi", "Mr. Sample Raj"];
        // Visitors do not need three allotments. Take(3) writes one visitor per allotment, up to
        // three, and index i picks the name and relation.
        string[] relations = ["Father", "Mother", "Uncle"];
        // For i = 0, 1, 2, daysAgo is 2, 5 and 8 and each visit lasts 2 hours. The phone's last
        // digit is daysAgo % 10, giving 2, 5 and 8.
        foreach ((HostelAllotment stay, string visitor, string relation, int daysAgo, int hours) in
            stays.Take(3).Select((s, i) => (s, visitorNames[i], relations[i], 2 + i * 3, 2)))
        {
            // Each visit runs from 11:00 to 13:00 on the day daysAgo before today.
            DateTime inAt = today.AddDays(-daysAgo).AddHours(11);
            await Add(new HostelVisitor
            {
                StudentId = stay.StudentId,
                VisitorName = visitor,
                Relation = relation,
                Phone = $"+91 98765 4339{daysAgo % 10}",
                IdShown = "Aadhaar, last 4 digits 0000",
                Purpose = "Visit",
                InAt = inAt,
                OutAt = inAt.AddHours(hours),
            }, "EduHostelVisitor", "VS");
        }

        // ---- Weekly menu for both kitchens; the girls' kitchen is veg ----
        string[] breakfast = ["Idli, sambar, chutney", "Pongal, vada", "Dosa, chutney", "Upma, kesari", "Poori, masala", "Idiyappam, kurma", "Bread, omelette / butter, jam"];
        // Each meal array is indexed by the same n as days, so each must hold seven entries in
        // Monday-to-Sunday order.
        string[] lunch = ["Rice, sambar, poriyal, curd", "Rice, rasam, kootu, curd", "Variety rice, chips, curd", "Rice, sambar, egg / paneer", "Rice, more kuzhambu, poriyal", "Biryani, raita", "Rice, sambar, appalam, payasam"];
        string[] snacks = ["Tea, biscuits", "Coffee, sundal", "Tea, samosa", "Milk, banana", "Tea, bajji", "Coffee, cake", "Juice, cutlet"];
        string[] dinner = ["Chapati, dal", "Dosa, sambar", "Parotta, kurma", "Chapati, chana masala", "Idli, sambar", "Fried rice, gobi", "Chapati, veg kurma"];
        DayOfWeek[] days =
        [
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
        ];
        // Each kitchen gets 7 days × 4 meals = 28 menu rows, 56 in all. They take no serial
        // numbers and are saved together below.
        foreach (Kitchen kitchen in new[] { common, girlsKitchen })
        {
            for (int n = 0; n < days.Length; n++)
            {
                // For the girls' kitchen, Thursday lunch becomes "Rice, sambar, paneer" and
                // Saturday lunch becomes "Veg biryani, raita". Every other meal is the same as the
                // common kitchen's.
                context.MealMenus.AddRange(
                    new MealMenu { KitchenId = kitchen.Id, Day = days[n], Meal = Meal.Breakfast, Items = breakfast[n] },
                    new MealMenu
                    {
                        KitchenId = kitchen.Id,
                        Day = days[n],
                        Meal = Meal.Lunch,
                        Items = kitchen == girlsKitchen
                            ? lunch[n].Replace("egg / paneer", "paneer").Replace("Biryani", "Veg biryani")
                            : lunch[n],
                    },
                    new MealMenu { KitchenId = kitchen.Id, Day = days[n], Meal = Meal.Snacks, Items = snacks[n] },
                    new MealMenu { KitchenId = kitchen.Id, Day = days[n], Meal = Meal.Dinner, Items = dinner[n] });
            }
        }
        // This save also comes before the meal count, so ExpectedAsync runs against stored data.
        await context.SaveChangesAsync();

        // ---- Yesterday's meal count at the common kitchen ----
        DateTime yesterday = today.AddDays(-1);
        // A single expected figure for the common kitchen on yesterday's date is reused for every
        // meal.
        int expected = await HostelRules.ExpectedAsync(context, common.Id, yesterday);
        // One count row is written for each value of the Meal enum.
        foreach (Meal meal in Enum.GetValues<Meal>())
        {
            // Breakfast is served one less than expected, clamped at zero: expected 5 gives 4
            // served and expected 0 gives 0. Lunch alone records two guests and a note.
            context.MealCounts.Add(new MealCount
            {
                KitchenId = common.Id,
                Date = yesterday,
                Meal = meal,
                Expected = expected,
                Served = Math.Max(0, expected - (meal == Meal.Breakfast ? 1 : 0)),
                Guests = meal == Meal.Lunch ? 2 : 0,
                Notes = meal == Meal.Lunch ? "Two parents ate with their children" : null,
                UpdatedUtc = now,
                UpdatedBy = user,
            });
        }
        await context.SaveChangesAsync();

        // ---- Newspapers: the school's own and one per hostel ----
        (string Name, string Language, int Copies, Hostel? Hostel, decimal Cost)[] paperSeed =
        [
            ("The Demo Times", "English", 3, null, 540m),
            ("Sample Express", "English", 2, null, 360m),
            ("Demo Thanthi", "Tamil", 2, null, 300m),
            ("Sample Hindi Samachar", "Hindi", 1, null, 150m),
            ("The Demo Times", "English", 1, boys, 180m),
            ("Demo Thanthi", "Tamil", 1, girls, 150m),
        ];
        // The Demo Times and Demo Thanthi each appear twice, once for the school with no hostel
        // and once for a hostel, as separate rows.
        foreach ((string name, string language, int copies, Hostel? hostel, decimal cost) in paperSeed)
        {
            // A school-wide paper is placed near the notice board. A hostel paper is placed in the
            // hostel's reading room, for example "Boys hostel reading room".
            await Add(new Newspaper
            {
                Name = name,
                Language = language,
                Copies = copies,
                HostelId = hostel?.Id,
                Agent = "Demo News Agency",
                MonthlyCost = cost,
                PlacedAt = hostel == null ? "Near the notice board" : hostel.Name + " reading room",
            }, "EduNewspaper", "NP");
        }
        // Reached only after every step above has been saved.
        return true;
    }

    /// <summary>
    /// Thirty-six fixed demo full names.
    /// </summary>
    static readonly string[] Names =
    [
        "Aarav Demo", "Bhavya Sample", "Charan Demo", "Divya Sample", "Eshwar Demo",
        "Fathima Sample", "Gokul Demo", "Harini Sample", "Imran Demo", "Janani Sample",
        "Karthik Demo", "Lakshmi Sample", "Manoj Demo", "Nithya Sample", "Om Demo",
        "Priya Sample", "Rahul Demo", "Sandhya Sample", "Tarun Demo", "Uma Sample",
        "Varun Demo", "Yamini Sample", "Zubin Demo", "Anitha Sample", "Bharath Demo",
        "Chitra Sample", "Deepak Demo", "Elakkiya Sample", "Farhan Demo", "Gayathri Sample",
        "Hari Demo", "Indhu Sample", "Jeeva Demo", "Kavya Sample", "Logesh Demo", "Meera Sample",
    ];
}

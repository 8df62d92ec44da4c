/*
 * Supplies a fixed catalogue of fifteen project templates, five each for construction, interior
 * and exterior work, and each template pairs a name, a description and a category with an ordered
 * list of stage lines. Every line carries its share of the contract value as a whole percentage,
 * and within each template those shares add up to exactly 100. A caller can therefore turn a
 * contract value into stage amounts by multiplying. The catalogue is built once, when the static
 * list is first read, and is exposed only through read-only list interfaces. The class holds only
 * data: no member here selects a template or computes an amount.
 */
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// Built-in project templates: a project category plus its standard stage plan with each
/// stage's weight as a <b>percentage</b> of the contract value (they sum to 100).
/// </summary>
public static class StandardStageTemplates
{
    /// <summary>
    /// One stage of a template's plan. Percent is a percentage, not a fraction: 15 means 15%, so on
    /// a contract of 2,000,000 that stage is worth 2,000,000 × 15 / 100 = 300,000. The catalogue
    /// uses whole numbers from 3 to 40. As a record, two lines with the same name, description and
    /// percent compare equal. Generic names such as "Handover" or "Plastering" recur across
    /// templates, so Name alone does not identify a line outside its own template.
    /// </summary>
    public sealed record Line(string Name, string Description, decimal Percent);

    /// <summary>
    /// A named project type with its category and its stage lines, listed in the order the work is
    /// done on site. Because of that order, a running total of the percents gives the share of the
    /// contract reached after each stage. For the residential house, the first three stages reach 5
    /// + 10 + 5 = 20 percent by the plinth. Record equality compares Lines by reference, not
    /// element by element, so two templates built from separate but identical arrays are unequal.
    /// Template names are distinct across the catalogue, though "Modular kitchen" is both a
    /// template and a stage in the residential interior template.
    /// </summary>
    public sealed record Template(string Name, string Description,
                                  ProjectCategory Category, IReadOnlyList<Line> Lines);

    /// <summary>
    /// A fixed label for the standard construction plan, and its text differs from every template
    /// Name in All. Because it is a const, its value is compiled into each caller that reads it, so
    /// changing the text takes effect only where those callers are rebuilt.
    /// </summary>
    public const string StandardConstruction = "Standard construction stages";

    /// <summary>
    /// The static readonly field is set once, during type initialisation, and its reference cannot
    /// be replaced afterwards. Each outer new(...) is target-typed to Template and each inner
    /// new(...) to Line, and the Line[] arrays are passed in as IReadOnlyList&lt;Line&gt;.
    /// Templates are grouped construction, then interior, then exterior, and any caller that reads
    /// the list in order sees them in that grouping. When you add or edit a template, keep its
    /// percents summing to 100. The apartment plan, for example, is 5 + 15 + 10 + 25 + 10 + 7 + 8 +
    /// 7 + 5 + 5 + 3 = 100, and its final 3 is the smallest share in the catalogue.
    /// </summary>
    public static readonly IReadOnlyList<Template> All =
    [
        // ---------------- Construction (contracting) ----------------
        new("Residential house (G+1, RCC frame)", "An independent house: foundation to handover, one slab per floor.",
            ProjectCategory.Construction, new Line[]
            {
                new("Site clearance & excavation", "Clearing, marking (setting out) and excavation for footings.", 5),
                new("Foundation & footings", "PCC, RCC footings and column stubs up to plinth.", 10),
                new("Plinth beam & filling", "Plinth beam, basement filling, anti-termite treatment and PCC.", 5),
                new("Ground floor columns & roof slab", "Columns, beams and the ground floor roof slab.", 15),
                new("First floor columns & roof slab", "Columns, beams and the first floor roof slab, staircase.", 15),
                new("Brickwork / blockwork", "Walls, lintels and sunshades.", 10),
                new("Plastering", "Internal and external plastering.", 8),
                new("Electrical & plumbing (concealed)", "Conduits, wiring, water supply and drainage lines.", 8),
                new("Flooring & tiling", "Floor, wall (toilet / kitchen) and staircase tiling.", 8),
                new("Doors, windows & grills", "Frames, shutters, windows, grills and railings.", 5),
                new("Painting & finishing", "Putty, primer, paint, fixtures and fittings.", 6),
                new("Handover", "Snag list, cleaning, final inspection and handing over the keys.", 5),
            }),

        new("Apartment / multi-storey building", "A residential block, staged like the usual RERA payment plan.",
            ProjectCategory.Construction, new Line[]
            {
                new("Mobilisation & excavation", "Site set-up, soil test, excavation and shoring.", 5),
                new("Foundation / raft & basement", "Raft or pile foundation, basement walls and slab.", 15),
                new("Plinth & ground floor slab", "Plinth, stilt / ground floor columns and slab.", 10),
                new("Superstructure (upper floor slabs)", "Columns and slabs of every upper floor, to the terrace.", 25),
                new("Masonry", "Block / brick walls of all floors.", 10),
                new("Plastering", "Internal and external plastering.", 7),
                new("MEP rough-in", "Electrical, plumbing, fire-fighting and drainage lines.", 8),
                new("Flooring & tiling", "Flats, corridors and staircases.", 7),
                new("Lift, staircase & common areas", "Lift installation, railings, lobby and parking.", 5),
                new("Painting & external finishes", "Internal paint, external texture / paint, elevation.", 5),
                new("Completion certificate & handover", "Occupancy / completion certificate, snags and handover of flats.", 3),
            }),

        new("Commercial / industrial shed (PEB)", "A pre-engineered steel building: factory, warehouse or showroom shed.",
            ProjectCategory.Construction, new Line[]
            {
                new("Site preparation & soil test", "Clearing, levelling, soil investigation and setting out.", 5),
                new("Foundation & anchor bolts", "Pedestals, footings, plinth beam and anchor bolts.", 15),
                new("Steel structure erection", "Fabrication and erection of the PEB frames, purlins and bracing.", 30),
                new("Roof & wall sheeting", "Roof sheets, wall cladding, skylights and gutters.", 15),
                new("Industrial flooring", "Sub-base and VDF / trimix concrete floor.", 15),
                new("Electrical & lighting", "Panel, cabling, high-bay lights and earthing.", 10),
                new("Doors, ventilators & finishing", "Rolling shutters, turbo ventilators, painting.", 5),
                new("Handover & approvals", "Statutory approvals, cleaning and handover.", 5),
            }),

        new("Compound wall & gate", "Boundary wall with pillars and a gate.",
            ProjectCategory.Construction, new Line[]
            {
                new("Survey & marking", "Boundary survey, alignment and marking.", 5),
                new("Excavation & PCC", "Trench excavation and plain cement concrete bed.", 15),
                new("Footings & pillars", "RCC footings, pillars and plinth beam.", 25),
                new("Wall masonry", "Brick / block wall to the agreed height.", 25),
                new("Coping & plastering", "Coping, plastering both faces.", 15),
                new("Gate & painting", "MS gate fixing and painting of wall and gate.", 15),
            }),

        new("Renovation / extension", "Alterations or an added room / floor to an existing building.",
            ProjectCategory.Construction, new Line[]
            {
                new("Survey, design & approvals", "Measurement, drawings and permissions.", 5),
                new("Demolition & debris removal", "Dismantling, propping and carting away debris.", 10),
                new("Structural work", "Repairs / strengthening and any new RCC.", 25),
                new("Masonry & plastering", "New walls, patching and plastering.", 15),
                new("Electrical & plumbing", "Re-wiring, new points, pipes and sanitary fittings.", 15),
                new("Flooring & tiling", "New floors and wall tiles.", 15),
                new("Painting & finishing", "Putty, paint, doors, fixtures.", 10),
                new("Handover", "Snag list, cleaning and handover.", 5),
            }),

        // ---------------- Interior ----------------
        new("Residential interior (2/3 BHK)", "Full home interior: kitchen, wardrobes, ceiling, lighting and paint.",
            ProjectCategory.Interior, new Line[]
            {
                new("Measurement & design approval", "Site measurement, 2D / 3D designs and material selection signed off.", 5),
                new("Civil changes & false ceiling", "Minor civil work, gypsum / POP false ceiling.", 15),
                new("Electrical & lighting", "New points, wiring, lights and fans.", 10),
                new("Modular kitchen", "Kitchen cabinets, countertop and accessories.", 20),
                new("Wardrobes & storage", "Bedroom wardrobes, lofts and storage units.", 20),
                new("TV unit, crockery & furniture", "TV unit, crockery unit, study and loose furniture.", 10),
                new("Painting & wallpaper", "Putty, paint, textures and wallpaper.", 10),
                new("Fixtures, cleaning & handover", "Hardware, accessories, deep cleaning and handover.", 10),
            }),

        new("Modular kitchen", "A modular kitchen from measurement to installation.",
            ProjectCategory.Interior, new Line[]
            {
                new("Measurement & design", "Site measurement, layout and finish selection.", 10),
                new("Civil & plumbing changes", "Platform, tiling, sink and appliance points.", 10),
                new("Carcass manufacture", "BWP ply / HDHMR carcasses made in the factory.", 30),
                new("Cabinet installation", "Base, wall and tall units fixed on site.", 20),
                new("Countertop & backsplash", "Granite / quartz countertop and dado.", 15),
                new("Shutters, hardware & appliances", "Shutters, handles, channels, hob, chimney.", 10),
                new("Handover", "Alignment, cleaning and handover.", 5),
            }),

        new("Office / commercial interior", "Workplace or shop fit-out.",
            ProjectCategory.Interior, new Line[]
            {
                new("Design & approvals", "Layout, designs and building / landlord approvals.", 5),
                new("Partitions & false ceiling", "Gypsum / glass partitions, grid or gypsum ceiling.", 20),
                new("Electrical, data & lighting", "Power, UPS, data cabling and light fixtures.", 15),
                new("HVAC & fire safety", "Air-conditioning, sprinklers, smoke detection.", 15),
                new("Flooring & carpet", "Vinyl / tiles / carpet tiles.", 10),
                new("Workstations & furniture", "Workstations, cabins, storage, reception.", 20),
                new("Painting & signage", "Paint, graphics and signage.", 10),
                new("Handover", "Testing, snag list, cleaning and handover.", 5),
            }),

        new("False ceiling & lighting", "Gypsum / POP false ceiling with lights.",
            ProjectCategory.Interior, new Line[]
            {
                new("Measurement & layout", "Measurement, ceiling design and level marking.", 10),
                new("Framework", "GI channels / section framework.", 30),
                new("Board fixing & jointing", "Gypsum boards, jointing tape and compound.", 25),
                new("Lights & electrical", "Cut-outs, profile / cove lights, wiring.", 20),
                new("Painting & handover", "Primer, paint, cleaning and handover.", 15),
            }),

        new("Wardrobes & furniture", "Made-to-measure wardrobes and furniture.",
            ProjectCategory.Interior, new Line[]
            {
                new("Measurement & design", "Site measurement, drawings and finish selection.", 10),
                new("Material procurement", "Ply / board, laminates, hardware.", 20),
                new("Fabrication", "Factory or site fabrication of the units.", 35),
                new("Installation", "Fixing on site, shutters and hardware.", 20),
                new("Finishing", "Edge banding, polish / laminate finishing.", 10),
                new("Handover", "Alignment, cleaning and handover.", 5),
            }),

        // ---------------- Exterior ----------------
        new("Exterior painting", "Repainting the outside walls of a building.",
            ProjectCategory.Exterior, new Line[]
            {
                new("Surface preparation", "Scaffolding, scraping, washing and crack filling.", 20),
                new("Waterproof primer", "Alkali-resistant / waterproof primer coat.", 15),
                new("Putty / texture", "Exterior putty or texture coat where specified.", 20),
                new("Two coats of exterior emulsion", "Finish coats in the selected shades.", 35),
                new("Cleaning & handover", "Removing scaffolding, cleaning and handover.", 10),
            }),

        new("Elevation / facade (ACP & glazing)", "Front elevation cladding and glass work.",
            ProjectCategory.Exterior, new Line[]
            {
                new("Design & approval", "Elevation design, shop drawings and sample approval.", 5),
                new("Structural framework", "MS / aluminium sub-frame fixed to the building.", 30),
                new("ACP / HPL cladding", "Panels routed, fixed and aligned.", 30),
                new("Glazing", "Structural / semi-unitised glazing and windows.", 20),
                new("Sealant & finishing", "Silicone sealing, protective film removal, cleaning.", 10),
                new("Handover", "Water test and handover.", 5),
            }),

        new("Terrace waterproofing", "Waterproofing an RCC roof terrace.",
            ProjectCategory.Exterior, new Line[]
            {
                new("Surface cleaning & repairs", "Removing old coats, crack and joint repairs.", 15),
                new("Primer", "Primer coat over the prepared surface.", 10),
                new("Membrane / coating", "Membrane or polymer / PU coating with corner fillets.", 40),
                new("Protective screed / brick bat coba", "Screed or brick bat coba to slope, finishing.", 20),
                new("Flood test & handover", "48-hour ponding test, warranty and handover.", 15),
            }),

        new("Landscaping & hardscape", "Garden, paths and outdoor lighting.",
            ProjectCategory.Exterior, new Line[]
            {
                new("Site survey & design", "Survey, landscape design and plant list.", 5),
                new("Earthwork & levelling", "Excavation, filling, levelling and red soil.", 15),
                new("Paving & kerbs", "Walkways, kerbs, steps and edging.", 25),
                new("Irrigation & drainage", "Drip / sprinkler lines and storm-water drains.", 15),
                new("Planting & lawn", "Trees, shrubs, ground cover and lawn.", 25),
                new("Garden lighting", "Bollards, spot and path lights.", 10),
                new("Handover", "Maintenance briefing and handover.", 5),
            }),

        new("Paver block driveway & parking", "Interlocking paver blocks for a driveway or car park.",
            ProjectCategory.Exterior, new Line[]
            {
                new("Excavation & sub-grade", "Excavation, compaction of the sub-grade.", 20),
                new("Granular sub-base", "GSB / WMM laid and compacted.", 20),
                new("Sand bedding", "Bedding sand screeded to level.", 10),
                new("Paver laying & compaction", "Paver blocks laid in pattern, joint sand, plate compaction.", 35),
                new("Kerb stones & handover", "Edge restraint kerbs, cleaning and handover.", 15),
            }),
    ];
}

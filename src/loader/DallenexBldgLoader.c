/* DallenexBldgLoader: reads and writes the RSD files of DalleNex for its Dynamo nodes.
 *
 * An RSD file is plain text, tokens separated by any white space, numbers in C's %f/%d forms:
 *   rsd <measurement system> <origin x> <origin y>              (0 imperial, 1 metric)
 *   boundary <n> <x1> <y1> ... <xn> <yn>                        (optional, at most once)
 *   scheme <building count>                                     (any number, each followed by its buildings)
 *   building <floor height> <element count>                     (each followed by its elements)
 *   <type> <level start> <level count> <n> <x1> <y1> ... <xn> <yn>
 * Vertices are local to the origin. The element types are those of element_labels.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { float x, y; } v2f;
typedef struct { double x, y; } v2d;
typedef struct { short start, count; } level_range;

struct bldg_elem {
    unsigned short type, num_verts, verts, num_holes, id0, id1;
    level_range levels;
};

typedef struct {
    v2d origin;
    int system;
    float floor_height;
    unsigned num_elems, num_verts;
    struct bldg_elem *elems;
    v2f *verts;
} bldg;

typedef struct { unsigned num_bldgs; bldg **bldgs; } scheme;
typedef struct { unsigned count; scheme **items; } schemes;

typedef struct { unsigned n; v2f v[]; } poly;
typedef struct { int type; poly *poly; } plate;
typedef struct { int type; v2f v0, v1; } wall;
typedef struct { level_range levels; unsigned num_plates, num_walls; plate *plates; wall *walls; } parts_plan;
typedef struct { unsigned num_plans; parts_plan *plans; } parts;

enum { TYPE_WALLS_FIRST = 5, TYPE_WALLS_LAST = 13, TYPE_CORRIDOR = 14, TYPE_GRID_LINE = 15, TYPE_HOLE = 16 };

static const char *element_labels[] = {
    "external plate", "external plate with balconies", "internal plate", "internal plate with balconies",
    "garage plate", "stair walls", "lift walls", "garage liner walls", "facade walls", "fire walls",
    "amenity walls", "common walls", "unit demising walls", "balcony walls", "corridor", "grid line", "hole"
};

int bldg_element_is_valid( unsigned type ) { return type <= TYPE_HOLE; }
int bldg_element_is_polyline( unsigned type ) { return type == TYPE_CORRIDOR; }
int bldg_element_is_line( unsigned type ) { return type == TYPE_GRID_LINE; }
int bldg_element_is_lines( unsigned type ) { return type >= TYPE_WALLS_FIRST && type <= TYPE_WALLS_LAST; }
int bldg_element_is_exposed( unsigned type ) { return type < TYPE_HOLE; }

const char *bldg_element_label( unsigned type )
{
    return bldg_element_is_valid( type ) ? element_labels[type] : NULL;
}

static void *copy_of( const void *p, size_t size )
{
    void *c = malloc( size );
    return c && p ? memcpy( c, p, size ) : c;
}

static int read_verts( FILE *f, v2f *verts, unsigned n )
{
    for (unsigned i = 0; i != n; ++i) {
        if ( fscanf( f, "%f %f", &verts[i].x, &verts[i].y ) != 2 ) {
            return -1;
        }
    }
    return 0;
}

static int read_bldg( FILE *f, bldg *b )
{
    char word[16];
    unsigned count;

    if ( fscanf( f, "%15s %f %u", word, &b->floor_height, &count ) != 3 || strcmp( word, "building" ) ) {
        return -1;
    }
    for (; b->num_elems != count; ++b->num_elems) {
        struct bldg_elem el = { 0 };

        if ( fscanf( f, "%hu %hd %hd %hu", &el.type, &el.levels.start, &el.levels.count, &el.num_verts ) != 4
             || !bldg_element_is_valid( el.type ) || b->num_verts + el.num_verts > 0xFFFF ) {
            return -1;
        }
        el.verts = b->num_verts;
        b->num_verts += el.num_verts;
        b->verts = realloc( b->verts, b->num_verts * sizeof *b->verts );
        b->elems = realloc( b->elems, (b->num_elems + 1) * sizeof *b->elems );
        b->elems[b->num_elems] = el;

        if ( read_verts( f, b->verts + el.verts, el.num_verts ) ) {
            return -1;
        }
    }
    return 0;
}

float bldg_destroy( bldg *b )
{
    if ( b ) {
        free( b->elems );
        free( b->verts );
        free( b );
    }
    return 0.0f;
}

void scheme_destroy( scheme *s )
{
    for (unsigned i = 0; i != s->num_bldgs; ++i) {
        bldg_destroy( s->bldgs[i] );
    }
    free( s->bldgs );
    free( s );
}

void schemes_destroy( schemes *all )
{
    free( all->items );
    free( all );
}

static void schemes_destroy_all( schemes *all )
{
    for (unsigned i = 0; i != all->count; ++i) {
        scheme_destroy( all->items[i] );
    }
    schemes_destroy( all );
}

/* Every scheme of the file with its buildings, or NULL when it can't be read or is not of the form above. */
static schemes *read_rsd( const char *fileName )
{
    FILE *f = fopen( fileName, "r" );
    schemes *all;
    bldg header = { 0 };
    char word[16];
    unsigned n;
    int boundaries = 0;
    int rc;

    if ( !f ) {
        return NULL;
    }
    all = calloc( 1, sizeof *all );
    rc = fscanf( f, "%15s %d %lf %lf", word, &header.system, &header.origin.x, &header.origin.y ) == 4
         && !strcmp( word, "rsd" ) ? 0 : -1;

    while ( !rc && fscanf( f, "%15s", word ) == 1 ) {
        if ( fscanf( f, "%u", &n ) != 1 ) {
            rc = -1;
        }
        else if ( !strcmp( word, "boundary" ) && !boundaries++ ) {
            v2f v;

            for (unsigned i = 0; !rc && i != n; ++i) {
                rc = read_verts( f, &v, 1 );
            }
        }
        else if ( !strcmp( word, "scheme" ) ) {
            scheme *s = calloc( 1, sizeof *s );

            all->items = realloc( all->items, (all->count + 1) * sizeof *all->items );
            all->items[all->count++] = s;

            while ( !rc && s->num_bldgs != n ) {
                bldg *b = copy_of( &header, sizeof header );

                s->bldgs = realloc( s->bldgs, (s->num_bldgs + 1) * sizeof *s->bldgs );
                s->bldgs[s->num_bldgs++] = b;
                rc = read_bldg( f, b );
            }
        }
        else {
            rc = -1;
        }
    }
    if ( ferror( f ) ) {
        rc = -1;
    }
    fclose( f );

    if ( rc ) {
        schemes_destroy_all( all );
        return NULL;
    }
    return all;
}

int bldg_load_from_rsd( bldg **handle, const char *fileName )
{
    schemes *all = read_rsd( fileName );

    *handle = NULL;
    if ( !all ) {
        return -1;
    }
    for (unsigned i = 0; i != all->count && !*handle; ++i) {
        if ( all->items[i]->num_bldgs ) {
            *handle = all->items[i]->bldgs[0];
            all->items[i]->bldgs[0] = NULL;
        }
    }
    schemes_destroy_all( all );

    return *handle ? 0 : -1;
}

void bldg_origin( const bldg *b, v2d *origin ) { *origin = b->origin; }
int bldg_measurement_system( const bldg *b ) { return b->system; }
float bldg_floor_height( const bldg *b ) { return b->floor_height; }
unsigned bldg_total_num_elems( const bldg *b ) { return b->num_elems; }

int bldg_minimum_floor( const bldg *b )
{
    int floor = b->num_elems ? b->elems[0].levels.start : 0;

    for (unsigned i = 1; i < b->num_elems; ++i) {
        if ( b->elems[i].levels.start < floor ) {
            floor = b->elems[i].levels.start;
        }
    }
    return floor;
}

int bldg_maximum_floor( const bldg *b )
{
    int floor = b->num_elems ? b->elems[0].levels.start + b->elems[0].levels.count - 1 : 0;

    for (unsigned i = 1; i < b->num_elems; ++i) {
        if ( b->elems[i].levels.start + b->elems[i].levels.count - 1 > floor ) {
            floor = b->elems[i].levels.start + b->elems[i].levels.count - 1;
        }
    }
    return floor;
}

int bldg_elem( const bldg *b, unsigned idx, struct bldg_elem *elem )
{
    if ( idx >= b->num_elems ) {
        return -1;
    }
    *elem = b->elems[idx];
    return 0;
}

int bldg_vert( const bldg *b, unsigned idx, v2f *vert )
{
    if ( idx >= b->num_verts ) {
        return -1;
    }
    *vert = b->verts[idx];
    return 0;
}

int schemes_load_from_rsd( schemes **handle, const char *fileName )
{
    *handle = read_rsd( fileName );
    return *handle ? 0 : -1;
}

unsigned schemes_count( const schemes *all ) { return all->count; }

/* The scheme becomes the caller's, freed by scheme_destroy. */
scheme *schemes_get( const schemes *all, unsigned idx )
{
    return idx < all->count ? all->items[idx] : NULL;
}

unsigned scheme_num_sites( const scheme *s ) { return s->num_bldgs; }

/* The caller's own copy of the building, freed by bldg_destroy. */
bldg *scheme_get_bldg( const scheme *s, unsigned idx )
{
    bldg *b;

    if ( idx >= s->num_bldgs ) {
        return NULL;
    }
    b = copy_of( s->bldgs[idx], sizeof *b );
    b->elems = copy_of( b->elems, b->num_elems * sizeof *b->elems );
    b->verts = copy_of( b->verts, b->num_verts * sizeof *b->verts );
    return b;
}

/* The plates (types 0 to 4) and walls (types 5 to 13, each pair of vertices one wall) of a building,
   a plan for each distinct level range in the order first met; the parts keep copies of their vertices. */
int parts_load( parts **handle, const bldg *b )
{
    parts *p = calloc( 1, sizeof *p );

    for (unsigned e = 0; e != b->num_elems; ++e) {
        const struct bldg_elem *el = &b->elems[e];
        const v2f *v = b->verts + el->verts;
        parts_plan *plan;
        unsigned i = 0;

        if ( el->type > TYPE_WALLS_LAST ) {
            continue;
        }
        while ( i != p->num_plans && (p->plans[i].levels.start != el->levels.start || p->plans[i].levels.count != el->levels.count) ) {
            ++i;
        }
        if ( i == p->num_plans ) {
            p->plans = realloc( p->plans, ++p->num_plans * sizeof *p->plans );
            p->plans[i] = (parts_plan) { el->levels, 0, 0, NULL, NULL };
        }
        plan = &p->plans[i];

        if ( el->type < TYPE_WALLS_FIRST ) {
            poly *pg = malloc( sizeof *pg + el->num_verts * sizeof *v );

            pg->n = el->num_verts;
            memcpy( pg->v, v, el->num_verts * sizeof *v );
            plan->plates = realloc( plan->plates, (plan->num_plates + 1) * sizeof *plan->plates );
            plan->plates[plan->num_plates++] = (plate) { el->type, pg };
            continue;
        }
        for (unsigned k = 1; k < el->num_verts; k += 2) {
            plan->walls = realloc( plan->walls, (plan->num_walls + 1) * sizeof *plan->walls );
            plan->walls[plan->num_walls++] = (wall) { el->type - TYPE_WALLS_FIRST, v[k - 1], v[k] };
        }
    }
    *handle = p;
    return p ? 0 : -1;
}

void parts_destroy( parts *p )
{
    for (unsigned i = 0; i != p->num_plans; ++i) {
        for (unsigned k = 0; k != p->plans[i].num_plates; ++k) {
            free( p->plans[i].plates[k].poly );
        }
        free( p->plans[i].plates );
        free( p->plans[i].walls );
    }
    free( p->plans );
    free( p );
}

unsigned parts_num_plans( const parts *p ) { return p->num_plans; }

int parts_plan_levels( const parts *p, unsigned plan, level_range *levels )
{
    if ( plan >= p->num_plans ) {
        return -1;
    }
    *levels = p->plans[plan].levels;
    return 0;
}

unsigned parts_num_plates( const parts *p, unsigned plan )
{
    return plan < p->num_plans ? p->plans[plan].num_plates : 0;
}

int parts_plate( const parts *p, unsigned plan, unsigned idx, plate *out )
{
    if ( plan >= p->num_plans || idx >= p->plans[plan].num_plates ) {
        return -1;
    }
    *out = p->plans[plan].plates[idx];
    return 0;
}

unsigned parts_plate_num_vertices( const plate *pl ) { return pl->poly->n; }

int parts_plate_vertex( const plate *pl, unsigned idx, v2f *vert )
{
    if ( idx >= pl->poly->n ) {
        return -1;
    }
    *vert = pl->poly->v[idx];
    return 0;
}

unsigned parts_num_walls( const parts *p, unsigned plan )
{
    return plan < p->num_plans ? p->plans[plan].num_walls : 0;
}

int parts_wall( const parts *p, unsigned plan, unsigned idx, wall *out )
{
    if ( plan >= p->num_plans || idx >= p->plans[plan].num_walls ) {
        return -1;
    }
    *out = p->plans[plan].walls[idx];
    return 0;
}

/* Writes the header and the boundary record, floats as %.9g and doubles as %.17g so that they read back exactly. */
int boundary_save( const v2f *verts, unsigned n, v2d origin, int measurementSystem, const char *fileName )
{
    FILE *f = fopen( fileName, "w" );

    if ( !f ) {
        return -1;
    }
    fprintf( f, "rsd %d %.17g %.17g\nboundary %u", measurementSystem, origin.x, origin.y, n );
    for (unsigned i = 0; i != n; ++i) {
        fprintf( f, " %.9g %.9g", verts[i].x, verts[i].y );
    }
    fputs( "\n", f );
    return fclose( f ) ? -1 : 0;
}

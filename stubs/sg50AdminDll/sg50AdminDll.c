/* Stand-in for sg50AdminDll.dll, the client library of the accounts data service that teldaLix
   (AdminClient, ControlClient) calls. It plays the data service itself: its companies, backups,
   check data results, connected users, drives, settings and proxy come from the line-based text
   file named by the environment variable SG50ADMIN_DATA (loaded once; all changes are kept in
   memory for the life of the process). Lines, fields split by '|', '#' starts a comment:
     Company|id|name|path|backupEnabled          Backup|id|companyId|time|file|status|sizeBytes
     CheckDataResult|id|companyId|time|errors|warnings|comments
     User|id|userName|machine|loginTime|company  service|running or stopped      drives|CD
     settings|dailyEnabled|dailyTime|regularEnabled|intervalHours|startingAt|deleteBackupsDays|deleteCheckDataDays|drive|limitGB
     types|accounts|reports|layouts|attachments|images|archives|tmail|hmrc
     proxy|useProxy|address|domain|user|password
   Results: 1 success, 2 connection error, 4 database error, 5 not connected, 6 not found,
   7 settings error, 8 service error, 0 unsupported. BOOL is a 4-byte int, strings are ANSI. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAXR 4096
#define NCOL 15
typedef struct { char type[16]; long long n[NCOL]; char *s[NCOL]; unsigned status; int del; } Rec;
typedef void (*QueryCb)(const char *, unsigned, unsigned, const char *, const char *, const char *, const char *, int,
                        const char *, const char *, unsigned, long long, unsigned, unsigned, unsigned);
typedef void (*SettingsCb)(int, const char *, int, int, const char *, int, int, int, int, int);
typedef void (*ProxyCb)(int, const char *, const char *, const char *, const char *);
typedef void (*ClosedCb)(long long *);
typedef void (*NotifyCb)(const char *, int);
typedef void (*UsersCb)(unsigned, const char *, const char *, const char *, const char *);

static Rec recs[MAXR], *sel[MAXR];
static int nrec, loaded, connected, controlConnected, silent, running = 1;
static long long connectionId;
static char drives[27] = "C";
static struct { int daily, regular, hours, delB, delC, drive, limitGB; char dailyTime[32], startingAt[32]; } set = { 0, 0, 0, 0, 0, 'C', 0, "", "" };
static int types[8];
static struct { int use; char addr[256], domain[256], user[256], pass[256]; } proxy;
static unsigned sortCol[16], filterCol[16], filterOp[16], ids[MAXR];
static int sortDesc[16], nsort, nfilter, nids, idFlags[MAXR];
static char filterVal[16][256];
static ClosedCb closedCb;
static NotifyCb observers[64];
static unsigned nobservers;

static const char *S(const char *s) { return s ? s : ""; }
static char *dup(const char *s) { return strdup(S(s)); }
static void copy(char *dst, const char *src, size_t n) { snprintf(dst, n, "%s", S(src)); }

static int split(char *line, char **f)
{
  int n = 0;
  line[strcspn(line, "\r\n")] = 0;
  for (f[n++] = line; (line = strchr(line, '|')) && n < 16; f[n++] = ++line) *line = 0;
  while (n < 16) f[n++] = "";
  return n;
}

static int load(void)
{
  const char *name = getenv("SG50ADMIN_DATA");
  FILE *file = name ? fopen(name, "r") : NULL;
  char line[2048], *f[16];
  if (!file) return 0;
  while (fgets(line, sizeof line, file)) {
    split(line, f);
    if (f[0][0] == '#' || !f[0][0]) continue;
    Rec *r = &recs[nrec];
    if (!strcmp(f[0], "service")) running = !strcmp(f[1], "running");
    else if (!strcmp(f[0], "drives")) copy(drives, f[1], sizeof drives);
    else if (!strcmp(f[0], "types")) for (int i = 0; i < 8; i++) types[i] = atoi(f[i + 1]);
    else if (!strcmp(f[0], "proxy")) {
      proxy.use = atoi(f[1]); copy(proxy.addr, f[2], 256); copy(proxy.domain, f[3], 256);
      copy(proxy.user, f[4], 256); copy(proxy.pass, f[5], 256);
    } else if (!strcmp(f[0], "settings")) {
      set.daily = atoi(f[1]); copy(set.dailyTime, f[2], 32); set.regular = atoi(f[3]); set.hours = atoi(f[4]);
      copy(set.startingAt, f[5], 32); set.delB = atoi(f[6]); set.delC = atoi(f[7]); set.drive = f[8][0]; set.limitGB = atoi(f[9]);
    } else if (nrec < MAXR) {
      copy(r->type, f[0], sizeof r->type);
      r->n[0] = atoll(f[1]);
      if (!strcmp(f[0], "Company")) { r->s[1] = dup(f[2]); r->s[12] = dup(f[3]); r->n[11] = atoi(f[4]); }
      else if (!strcmp(f[0], "User")) { r->s[8] = dup(f[2]); r->s[9] = dup(f[3]); r->s[10] = dup(f[4]); r->s[1] = dup(f[5]); }
      else {
        r->n[13] = atoll(f[2]); r->s[2] = dup(f[3]);
        if (!strcmp(f[0], "Backup")) { r->s[3] = dup(f[4]); r->status = atoi(f[5]); r->n[4] = atoll(f[6]); }
        else { r->n[5] = atoll(f[4]); r->n[6] = atoll(f[5]); r->n[7] = atoll(f[6]); }
      }
      nrec++;
    }
  }
  fclose(file);
  for (int i = 0; i < nrec; i++)
    for (int j = 0; j < nrec && recs[i].n[13] && !recs[i].s[1]; j++)
      if (!strcmp(recs[j].type, "Company") && recs[j].n[0] == recs[i].n[13]) recs[i].s[1] = dup(recs[j].s[1]);
  return loaded = 1;
}

static int known(const char *type)
{
  return !strcmp(type, "Backup") || !strcmp(type, "CheckDataResult") || !strcmp(type, "User") || !strcmp(type, "Company");
}

/* Compares a record's column with a value: strings without case, the rest as numbers ("true"/"false" too). */
static int compare(const Rec *r, unsigned col, const char *value)
{
  if (col >= NCOL) return 0;
  if (r->s[col]) return strcasecmp(r->s[col], value);
  long long v = !strcasecmp(value, "true") ? 1 : atoll(value);
  return (r->n[col] > v) - (r->n[col] < v);
}

static int bySort(const void *a, const void *b)
{
  const Rec *x = *(Rec *const *)a, *y = *(Rec *const *)b;
  for (int i = 0; i < nsort; i++) {
    unsigned c = sortCol[i];
    int d = c >= NCOL ? 0 : x->s[c] ? strcasecmp(S(x->s[c]), S(y->s[c])) : (x->n[c] > y->n[c]) - (x->n[c] < y->n[c]);
    if (d) return sortDesc[i] ? -d : d;
  }
  return (x > y) - (x < y);
}

static int matching(const char *type)
{
  int n = 0;
  for (int i = 0; i < nrec; i++) {
    Rec *r = &recs[i];
    int ok = !r->del && !strcmp(r->type, type);
    for (int k = 0; ok && k < nfilter; k++) {
      int c = compare(r, filterCol[k], filterVal[k]);
      unsigned op = filterOp[k];
      ok = op == 0 ? c == 0 : op == 1 ? c != 0 : op == 2 ? c > 0 : op == 3 ? c < 0 : op == 4 ? c >= 0 : c <= 0;
    }
    if (ok) sel[n++] = r;
  }
  return n;
}

static Rec *find(const char *type, unsigned id)
{
  for (int i = 0; i < nrec; i++)
    if (!recs[i].del && !strcmp(recs[i].type, type) && recs[i].n[0] == id) return &recs[i];
  return NULL;
}

static int open_connection(int *flag)
{
  if (!loaded && !load()) return 4;
  if (!running) return 2;
  if (!*flag) connectionId++;
  *flag = 1;
  return 1;
}

int AdminIsConnected(void) { return connected; }
void AdminSilenceUi(void) { silent = 1; }
int AdminConnect(const char *host, const char *appName) { return open_connection(&connected); }
int AdminConnect_Raw(const char *host, const char *appName) { return open_connection(&connected); }
void AdminDisconnect(void) { connected = 0; }
int AdminClearSortCriteria(void) { nsort = 0; return 1; }
int AdminClearFilterCriteria(void) { nfilter = 0; return 1; }
void AdminClearIds(void) { nids = 0; }

int AdminAddSortCriterion(unsigned column, int descending)
{
  if (nsort == 16) return 7;
  sortCol[nsort] = column; sortDesc[nsort++] = descending;
  return 1;
}

int AdminAddFilterCriterion(unsigned column, unsigned op, const char *value)
{
  if (nfilter == 16) return 7;
  filterCol[nfilter] = column; filterOp[nfilter] = op; copy(filterVal[nfilter++], value, 256);
  return 1;
}

void AdminAddId(unsigned id, int flag)
{
  if (nids < MAXR) { ids[nids] = id; idFlags[nids++] = flag; }
}

int AdminQueryData(QueryCb callback, const char *type, unsigned startId, unsigned count, unsigned *totalCount)
{
  if (!connected) return 5;
  if (!known(type)) return 0;
  int n = matching(type);
  qsort(sel, n, sizeof *sel, bySort);
  *totalCount = n;
  for (unsigned i = startId; i < (unsigned)n && i - startId < count; i++) {
    Rec *r = sel[i];
    callback(type, r->n[0], r->n[13], S(r->s[8]), S(r->s[9]), S(r->s[2] ? r->s[2] : r->s[10]), S(r->s[1]), r->n[11],
             S(r->s[3]), S(r->s[12]), r->status, r->n[4], r->n[5], r->n[6], r->n[7]);
  }
  return 1;
}

int AdminGetCount(const char *type, unsigned *count)
{
  if (!connected) return 5;
  if (!known(type)) return 0;
  *count = matching(type);
  return 1;
}

/* idsSelected: delete the listed ids; otherwise delete all of the type but the listed ids. */
int AdminDeleteDataFlush(const char *type, int idsSelected)
{
  if (!connected) return 5;
  if (!known(type)) return 0;
  for (int k = 0; idsSelected && k < nids; k++)
    if (!find(type, ids[k])) return 6;
  for (int i = 0; i < nrec; i++) {
    int listed = 0;
    for (int k = 0; k < nids && !listed; k++) listed = recs[i].n[0] == ids[k];
    if (!strcmp(recs[i].type, type) && listed == !!idsSelected) recs[i].del = 1;
  }
  return 1;
}

int AdminFlushBackupEnabled(void)
{
  if (!connected) return 5;
  for (int k = 0; k < nids; k++)
    if (!find("Company", ids[k])) return 6;
  for (int k = 0; k < nids; k++) find("Company", ids[k])->n[11] = idFlags[k] != 0;
  nids = 0;
  return 1;
}

int AdminGetTotalBackupBytes(long long *bytes)
{
  if (!connected) return 5;
  *bytes = 0;
  for (int i = 0; i < nrec; i++)
    if (!recs[i].del && !strcmp(recs[i].type, "Backup")) *bytes += recs[i].n[4];
  return 1;
}

int AdminGetSettings(SettingsCb callback)
{
  long long total;
  if (AdminGetTotalBackupBytes(&total) != 1) return 5;
  callback(set.daily, set.dailyTime, set.regular, set.hours, set.startingAt, set.delB, set.delC, set.drive, set.limitGB,
           set.limitGB > 0 && total > ((long long)set.limitGB << 30));
  return 1;
}

/* The backup drive must be one of the server's fixed drives. */
int AdminSetSettings(int dailyBackupEnabled, const char *dailyBackupTime, int regularBackupEnabled, int regularBackupIntervalHours,
                     const char *regularBackupStartingAt, int deleteBackupsOlderThanDays, int deleteCheckDataOlderThanDays,
                     unsigned char backupDrive, int spaceLimitGB)
{
  if (!connected) return 5;
  if (!backupDrive || !strchr(drives, backupDrive)) return 7;
  set.daily = dailyBackupEnabled; copy(set.dailyTime, dailyBackupTime, 32); set.regular = regularBackupEnabled;
  set.hours = regularBackupIntervalHours; copy(set.startingAt, regularBackupStartingAt, 32);
  set.delB = deleteBackupsOlderThanDays; set.delC = deleteCheckDataOlderThanDays; set.drive = backupDrive; set.limitGB = spaceLimitGB;
  return 1;
}

int AdminGetBackupTypeSettings(int *a, int *b, int *c, int *d, int *e, int *f, int *g, int *h)
{
  int *p[8] = { a, b, c, d, e, f, g, h };
  if (!connected) return 5;
  for (int i = 0; i < 8; i++) *p[i] = types[i];
  return 1;
}

int AdminSetBackupTypeSettings(int a, int b, int c, int d, int e, int f, int g, int h)
{
  int v[8] = { a, b, c, d, e, f, g, h };
  if (!connected) return 5;
  memcpy(types, v, sizeof v);
  return 1;
}

int AdminGetServerDrives(char *driveBuffer, int length)
{
  if (!connected) return 5;
  memset(driveBuffer, 0, length);
  memcpy(driveBuffer, drives, strlen(drives) < (size_t)length ? strlen(drives) : (size_t)length);
  return 1;
}

void AdminSetConnectionClosedCallback(ClosedCb callback) { closedCb = callback; }

int AdminRegisterBackupRestoreNotifications(NotifyCb callback, unsigned *observerId)
{
  if (!connected) return 5;
  if (nobservers == 64) return 8;
  observers[nobservers++] = callback;
  *observerId = nobservers;
  callback("", 4); /* RegisterBackupRestoreNotifications */
  return 1;
}

int AdminUnregisterBackupRestoreNotifications(unsigned observerId)
{
  if (!observerId || observerId > nobservers || !observers[observerId - 1]) return 6;
  observers[observerId - 1]("", 5); /* UnRegisterBackupRestoreNotifications */
  observers[observerId - 1] = NULL;
  return 1;
}

int ADMSetProxy(int useProxy, const char *proxyAddress, const char *domain, const char *username, const char *password)
{
  if (!connected) return 5;
  proxy.use = useProxy; copy(proxy.addr, proxyAddress, 256); copy(proxy.domain, domain, 256);
  copy(proxy.user, username, 256); copy(proxy.pass, password, 256);
  return 1;
}

int AdminGetProxySettings(ProxyCb callback)
{
  if (!connected) return 5;
  callback(proxy.use, proxy.addr, proxy.user, proxy.pass, proxy.domain);
  return 1;
}

int ControlConnect(const char *host, const char *appName)
{
  if (!loaded && !load()) return 4;
  controlConnected = 1;
  return 1;
}

int ControlGetServiceStatus(const char *host, unsigned *serviceStatus)
{
  if (!controlConnected) return 5;
  *serviceStatus = running ? 4 : 1; /* Running : Stopped */
  return 1;
}

int ControlStartDataService(const char *host)
{
  if (!controlConnected) return 5;
  if (running) return 8;
  running = 1;
  return 1;
}

/* Stopping the service closes the admin connection and tells the connection-closed callback. */
int ControlShutdownDataService(const char *host)
{
  if (!controlConnected) return 5;
  if (!running) return 8;
  running = 0;
  if (connected) {
    connected = 0;
    if (closedCb) closedCb(&connectionId);
  }
  return 1;
}

int ControlGetConnectedUsers(const char *host, UsersCb callback)
{
  if (!controlConnected) return 5;
  if (!running) return 8;
  for (int i = 0; i < nrec; i++)
    if (!recs[i].del && !strcmp(recs[i].type, "User"))
      callback(recs[i].n[0], recs[i].s[8], recs[i].s[9], recs[i].s[10], recs[i].s[1]);
  return 1;
}

/*
 * Stand-in for Windows DDEML (user32.dll) and for the market data server "RSS", so that
 * Cytelin's DDE client runs under Mono on Linux. Built into libuser32.so, which Mono loads for
 * DllImport("user32.dll"). Only the functions that Cytelin.CyveTroUnit declares are here.
 *
 * The RSS stand-in answers conversations with service "RSS" for any topic from a text file
 * named by RSS_FILE (default rss.txt), one value a line: "topic item value". The file is read
 * afresh for each request; each advise loop looks at it five times a second and calls the
 * instance's callback with XTYP_ADVDATA, from its own thread, when the value has changed.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef void *(*DdeCallback)(uint32_t, uint32_t, void *, void *, void *, void *, uint32_t, uint32_t);

#define MAX_INSTANCES 64
#define XTYP_ADVDATA 0x4010
#define XTYP_ADVSTART 0x1030
#define XTYP_REQUEST 0x20B0
#define XTYPF_NODATA 0x0004
#define DMLERR_DLL_USAGE 0x4004

typedef struct { uint32_t size; unsigned char bytes[]; } Data;
typedef struct { uint32_t inst; char *topic; volatile int open; } Conv;
typedef struct { Conv *conv; char *item; char *last; uint32_t fmt; int nodata; } Advise;

static DdeCallback callbacks[MAX_INSTANCES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread int in_callback;

uint32_t DdeInitialize(uint32_t *inst, DdeCallback callback, uint32_t cmd, uint32_t res)
{
	pthread_mutex_lock(&lock);
	for (uint32_t i = 1; i < MAX_INSTANCES; i++) {
		if (!callbacks[i]) {
			callbacks[i] = callback;
			*inst = i;
			pthread_mutex_unlock(&lock);
			return 0;
		}
	}
	pthread_mutex_unlock(&lock);
	return DMLERR_DLL_USAGE;
}

int DdeUninitialize(uint32_t inst)
{
	if (inst == 0 || inst >= MAX_INSTANCES || !callbacks[inst])
		return 0;
	pthread_mutex_lock(&lock);
	callbacks[inst] = NULL;
	pthread_mutex_unlock(&lock);
	return 1;
}

void *DdeCreateStringHandle(uint32_t inst, const char *s, int codepage)
{
	return s ? strdup(s) : NULL;
}

int DdeFreeStringHandle(uint32_t inst, void *hsz)
{
	free(hsz);
	return 1;
}

uint32_t DdeQueryString(uint32_t inst, void *hsz, char *buf, uint32_t max, int codepage)
{
	size_t len = strlen(hsz);
	if (!buf)
		return len;
	if (max == 0)
		return 0;
	if (len > max - 1)
		len = max - 1;
	memcpy(buf, hsz, len);
	buf[len] = '\0';
	return len;
}

void *DdeCreateDataHandle(uint32_t inst, const void *src, uint32_t cb, uint32_t off, void *hszItem, uint32_t fmt, uint32_t cmd)
{
	Data *data = malloc(sizeof(Data) + cb);
	data->size = cb;
	if (src)
		memcpy(data->bytes, (const char *)src + off, cb);
	return data;
}

uint32_t DdeGetData(void *hData, void *dst, uint32_t max, uint32_t off)
{
	Data *data = hData;
	if (!data || off > data->size)
		return 0;
	if (!dst)
		return data->size;
	uint32_t n = data->size - off < max ? data->size - off : max;
	memcpy(dst, data->bytes + off, n);
	return n;
}

int DdeFreeDataHandle(void *hData)
{
	free(hData);
	return 1;
}

void *DdeConnect(uint32_t inst, void *hszService, void *hszTopic, void *pCC)
{
	if (!hszService || !hszTopic || strcasecmp(hszService, "RSS") != 0)
		return NULL;
	Conv *conv = calloc(1, sizeof(Conv));
	conv->inst = inst;
	conv->topic = strdup(hszTopic);
	conv->open = 1;
	return conv;
}

/* The conversation's memory stays: an advise loop may still hold it and ends on seeing it closed. */
int DdeDisconnect(void *hConv)
{
	if (!hConv)
		return 0;
	((Conv *)hConv)->open = 0;
	return 1;
}

/* The value of topic's item in the quotes file, or NULL when the file does not hold it. */
static char *lookup(const char *topic, const char *item)
{
	const char *name = getenv("RSS_FILE");
	FILE *file = fopen(name && *name ? name : "rss.txt", "r");
	char line[1024], *value = NULL;
	size_t tlen = strlen(topic), ilen = strlen(item);
	if (!file)
		return NULL;
	while (!value && fgets(line, sizeof line, file)) {
		line[strcspn(line, "\r\n")] = '\0';
		if (strncmp(line, topic, tlen) == 0 && line[tlen] == ' '
		    && strncmp(line + tlen + 1, item, ilen) == 0 && line[tlen + 1 + ilen] == ' ')
			value = strdup(line + tlen + ilen + 2);
	}
	fclose(file);
	return value;
}

static void *text_handle(const char *value)
{
	return DdeCreateDataHandle(0, value, strlen(value) + 1, 0, NULL, 1, 0);
}

static void *advise_loop(void *arg)
{
	Advise *advise = arg;
	Conv *conv = advise->conv;
	char *last = advise->last;
	while (conv->open) {
		usleep(200000);
		char *value = lookup(conv->topic, advise->item);
		if (value && (!last || strcmp(value, last) != 0)) {
			pthread_mutex_lock(&lock);
			DdeCallback callback = conv->open ? callbacks[conv->inst] : NULL;
			if (callback) {
				void *data = advise->nodata ? NULL : text_handle(value);
				in_callback = 1;
				callback(XTYP_ADVDATA, advise->fmt, conv, conv->topic, advise->item, data, 0, 0);
				in_callback = 0;
				DdeFreeDataHandle(data);
			}
			pthread_mutex_unlock(&lock);
			if (!callback)
				break;
		}
		if (value) {
			free(last);
			last = value;
		}
	}
	free(last);
	free(advise->item);
	free(advise);
	return NULL;
}

void *DdeClientTransaction(const void *pData, uint32_t cbData, void *hConv, void *hszItem, uint32_t fmt, uint32_t type, uint32_t timeout, uint32_t *result)
{
	Conv *conv = hConv;
	/* As in DDEML, a synchronous transaction made inside the callback fails. */
	if (in_callback || !conv || !conv->open || !hszItem)
		return NULL;
	char *value = lookup(conv->topic, hszItem);
	if (!value)
		return NULL;
	if (type == XTYP_REQUEST) {
		void *data = text_handle(value);
		free(value);
		return data;
	}
	if ((type & ~XTYPF_NODATA) == XTYP_ADVSTART) {
		Advise *advise = malloc(sizeof(Advise));
		pthread_t thread;
		advise->conv = conv;
		advise->item = strdup(hszItem);
		advise->last = value;
		advise->fmt = fmt;
		advise->nodata = type & XTYPF_NODATA;
		pthread_create(&thread, NULL, advise_loop, advise);
		pthread_detach(thread);
		return (void *)1;
	}
	free(value);
	return NULL;
}

/*
 * Stand-in for the native recognition engine that src/Shimmy.cs loads, built as
 * native/x64/SimpleLPR2_native.dll. It is not the engine: it holds a small fixed table of
 * countries with their weights, reports its version, records errors, and makes processors, but it
 * recognizes nothing. It can check no product key, so it refuses every key, and analysis, which
 * needs a valid key, always fails with an error. Strings are UTF-16.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Every handle starts with this header: made with one reference, freed when the last is dropped. */
typedef struct Object
{
	unsigned int refs;
	void (*destroy)(struct Object *obj);
} Object;

typedef struct ErrorInfo
{
	Object obj;
	unsigned int code;
	const uint16_t *description;
} ErrorInfo;

#define NUM_COUNTRIES 5
static const uint16_t *const countryCodes[NUM_COUNTRIES] = { u"DE", u"ES", u"FR", u"GB", u"IT" };

typedef struct Engine
{
	Object obj;
	float weights[NUM_COUNTRIES];
	ErrorInfo *lastError;
} Engine;

typedef struct Processor
{
	Object obj;
	Engine *engine;
} Processor;

typedef struct VersionNumber
{
	unsigned int A, B, C, D;
} VersionNumber;

enum
{
	ERR_COUNTRY_ID = 1,
	ERR_COUNTRY_CODE,
	ERR_KEY_FILE,
	ERR_KEY_INVALID,
	ERR_KEY_REQUIRED
};

static void *makeObject(size_t size, void (*destroy)(Object *obj))
{
	Object *obj = calloc(1, size);
	obj->refs = 1;
	obj->destroy = destroy;
	return obj;
}

void SIMPLELPR_ReferenceCounted_addRef(void *hObj)
{
	((Object *)hObj)->refs++;
}

void SIMPLELPR_ReferenceCounted_release(void *hObj)
{
	Object *obj = hObj;
	if (--obj->refs == 0)
	{
		obj->destroy(obj);
	}
}

static void destroyPlain(Object *obj)
{
	free(obj);
}

static void destroyEngine(Object *obj)
{
	Engine *eng = (Engine *)obj;
	if (eng->lastError != NULL)
	{
		SIMPLELPR_ReferenceCounted_release(eng->lastError);
	}
	free(eng);
}

/* Records a new error in the engine, in place of the earlier one, and returns 0 for the caller. */
static int fail(Engine *eng, unsigned int code, const uint16_t *description)
{
	ErrorInfo *err = makeObject(sizeof(ErrorInfo), destroyPlain);
	err->code = code;
	err->description = description;
	if (eng->lastError != NULL)
	{
		SIMPLELPR_ReferenceCounted_release(eng->lastError);
	}
	eng->lastError = err;
	return 0;
}

unsigned int SIMPLELPR_ErrorInfo_errorCode_get(void *hErrInfo)
{
	return ((ErrorInfo *)hErrInfo)->code;
}

const uint16_t *SIMPLELPR_ErrorInfo_description_get(void *hErrInfo)
{
	return ((ErrorInfo *)hErrInfo)->description;
}

void *SIMPLELPR_Setup(void)
{
	Engine *eng = makeObject(sizeof(Engine), destroyEngine);
	for (int i = 0; i < NUM_COUNTRIES; i++)
	{
		eng->weights[i] = 1.0f;
	}
	return eng;
}

void *SIMPLELPR_lastError_get(void *hEngine, unsigned int bClear)
{
	Engine *eng = hEngine;
	ErrorInfo *err = eng->lastError;
	if (err != NULL)
	{
		if (bClear)
		{
			eng->lastError = NULL; /* the engine's reference goes to the caller */
		}
		else
		{
			SIMPLELPR_ReferenceCounted_addRef(err);
		}
	}
	return err;
}

int SIMPLELPR_versionNumber_get(void *hEngine, VersionNumber *pVersion)
{
	pVersion->A = 2;
	pVersion->B = 2;
	pVersion->C = 0;
	pVersion->D = 0;
	return 1;
}

unsigned int SIMPLELPR_numSupportedCountries_get(void *hEngine)
{
	return NUM_COUNTRIES;
}

int SIMPLELPR_countryCode_get(void *hEngine, unsigned int id, const uint16_t **ppcwsCode)
{
	if (id >= NUM_COUNTRIES)
	{
		return 0;
	}
	*ppcwsCode = countryCodes[id];
	return 1;
}

static float *weightById(Engine *eng, unsigned int id)
{
	if (id >= NUM_COUNTRIES)
	{
		fail(eng, ERR_COUNTRY_ID, u"Country id out of range");
		return NULL;
	}
	return &eng->weights[id];
}

static float *weightByCode(Engine *eng, const uint16_t *code)
{
	for (int i = 0; i < NUM_COUNTRIES; i++)
	{
		const uint16_t *a = countryCodes[i], *b = code;
		while (*a != 0 && *a == *b)
		{
			a++;
			b++;
		}
		if (*a == *b)
		{
			return &eng->weights[i];
		}
	}
	fail(eng, ERR_COUNTRY_CODE, u"Unknown country code");
	return NULL;
}

int SIMPLELPR_countryFromIdWeight_get(void *hEngine, unsigned int id, float *pfWeight)
{
	float *w = weightById(hEngine, id);
	if (w == NULL)
	{
		return 0;
	}
	*pfWeight = *w;
	return 1;
}

int SIMPLELPR_countryFromIdWeight_set(void *hEngine, unsigned int id, float fWeight)
{
	float *w = weightById(hEngine, id);
	if (w == NULL)
	{
		return 0;
	}
	*w = fWeight;
	return 1;
}

int SIMPLELPR_countryFromStringWeight_get(void *hEngine, const uint16_t *id, float *pfWeight)
{
	float *w = weightByCode(hEngine, id);
	if (w == NULL)
	{
		return 0;
	}
	*pfWeight = *w;
	return 1;
}

int SIMPLELPR_countryFromStringWeight_set(void *hEngine, const uint16_t *id, float fWeight)
{
	float *w = weightByCode(hEngine, id);
	if (w == NULL)
	{
		return 0;
	}
	*w = fWeight;
	return 1;
}

int SIMPLELPR_realizeCountryWeights(void *hEngine)
{
	return 1;
}

/* No key can be checked here, so every key is refused. */
int SIMPLELPR_productKeyFromBuffer_set(void *hEngine, void *key, unsigned int keySize)
{
	return fail(hEngine, ERR_KEY_INVALID, u"Invalid product key");
}

int SIMPLELPR_productKeyFromFile_set(void *hEngine, const uint16_t *productKeyPath)
{
	/* The path arrives as UTF-16; the file system here takes UTF-8. */
	size_t inLen = 0;
	while (productKeyPath[inLen] != 0)
	{
		inLen++;
	}
	inLen *= sizeof(uint16_t);
	size_t outLen = inLen * 2 + 1;
	char *path = calloc(1, outLen);
	char *in = (char *)productKeyPath, *out = path;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &inLen, &out, &outLen);
	iconv_close(cd);

	FILE *f = fopen(path, "rb");
	free(path);
	if (f == NULL)
	{
		return fail(hEngine, ERR_KEY_FILE, u"Unable to open the product key file");
	}
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	fseek(f, 0, SEEK_SET);
	void *key = malloc(size > 0 ? size : 1);
	size_t read = fread(key, 1, size, f);
	fclose(f);
	int rval = SIMPLELPR_productKeyFromBuffer_set(hEngine, key, (unsigned int)read);
	free(key);
	return rval;
}

void *SIMPLELPR_createProcessor(void *hEngine)
{
	Processor *proc = makeObject(sizeof(Processor), destroyPlain);
	proc->engine = hEngine;
	return proc;
}

/* Analysis needs a valid product key, and none is ever accepted: no image is read. */
static void *analysisLocked(void *hProcessor)
{
	fail(((Processor *)hProcessor)->engine, ERR_KEY_REQUIRED, u"A valid product key is required");
	return NULL;
}

void *SIMPLELPR_Processor_analyzeBuffer(void *hProcessor, void *pcvImgData, unsigned int widthStep,
	unsigned int width, unsigned int height, unsigned int maxCharHeight)
{
	return analysisLocked(hProcessor);
}

void *SIMPLELPR_Processor_analyzeFile(void *hProcessor, const uint16_t *pcwsImgPath, unsigned int maxCharHeight)
{
	return analysisLocked(hProcessor);
}

/* Exported because Shimmy binds every export at load. No candidates object is ever made while
   analysis is locked, so these are never called with a handle. */
unsigned int SIMPLELPR_Candidates_numCandidates_get(void *hCandidates) { return 0; }
void *SIMPLELPR_Candidates_candidate_get(void *hCandidates, unsigned int id) { return NULL; }
const uint16_t *SIMPLELPR_Candidate_text_get(void *hCandidate) { return NULL; }
const uint16_t *SIMPLELPR_Candidate_country_get(void *hCandidate) { return NULL; }
float SIMPLELPR_Candidate_confidence_get(void *hCandidate) { return 0.0f; }
int SIMPLELPR_Candidate_brightBackground_get(void *hCandidate) { return 0; }
unsigned int SIMPLELPR_Candidate_numElements_get(void *hCandidate) { return 0; }
int SIMPLELPR_Candidate_element_get(void *hCandidate, unsigned int id, void *pElem) { return 0; }

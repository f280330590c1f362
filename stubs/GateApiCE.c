/* Stand-in for GateApiCE, the native client library of the gate host program: one gate in the
 * process, whose named channels pass text between the connections open on them. Only the entry
 * points that GateApiNET calls. Handles are slot numbers from 1, never reused; an object's error
 * handle is the object's own handle. */
#include <pthread.h>
#include <stdlib.h>
#include <uchar.h>

char16_t *SysAllocString(const char16_t *str);
int SysFreeString(char16_t *bstr);

struct item
{
	char16_t *text; /* a BSTR, handed to the reader as it is */
	struct item *next;
};

struct object
{
	short err_num;
	const char16_t *err_desc;
	char16_t *name; /* the channel while open, else NULL */
	struct item *first, *last;
};

static pthread_mutex_t m_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t m_queued = PTHREAD_COND_INITIALIZER;
static struct object **m_objects = NULL;
static int m_count = 1;
static int m_started = 0;

static int m_same(const char16_t *a, const char16_t *b)
{
	while(*a && *a == *b)
	{
		a++;
		b++;
	}
	return *a == *b;
}

/* The object of a handle, or NULL; m_lock is held. */
static struct object *m_find(int handle)
{
	return (handle > 0 && handle < m_count) ? m_objects[handle] : NULL;
}

/* Takes m_lock and clears the object's error, as each call does first. */
static struct object *m_begin(int handle)
{
	struct object *obj;
	pthread_mutex_lock(&m_lock);
	obj = m_find(handle);
	if(obj)
	{
		obj->err_num = 0;
	}
	return obj;
}

static void m_fail(struct object *obj, short num, const char16_t *desc)
{
	obj->err_num = num;
	obj->err_desc = desc;
}

/* Leaves the channel, drops the queue and wakes a blocked read. */
static void m_detach(struct object *obj)
{
	struct item *it;
	while((it = obj->first))
	{
		obj->first = it->next;
		SysFreeString(it->text);
		free(it);
	}
	obj->last = NULL;
	SysFreeString(obj->name);
	obj->name = NULL;
	pthread_cond_broadcast(&m_queued);
}

static int m_new(void)
{
	int handle;
	pthread_mutex_lock(&m_lock);
	m_objects = realloc(m_objects, (m_count + 1) * sizeof(struct object *));
	m_objects[m_count] = calloc(1, sizeof(struct object));
	handle = m_count++;
	pthread_mutex_unlock(&m_lock);
	return handle;
}

static void m_delete(int handle)
{
	struct object *obj = m_begin(handle);
	if(obj)
	{
		m_detach(obj);
		free(obj);
		m_objects[handle] = NULL;
	}
	pthread_mutex_unlock(&m_lock);
}

int Simple_New(void) { return m_new(); }
void Simple_Delete(int handle) { m_delete(handle); }
int Simple_GetErrHandle(int handle) { return handle; }
int L_New(void) { return m_new(); }
void L_Delete(int handle) { m_delete(handle); }
int L_GetErrHandle(int handle) { return handle; }

short Error_ErrNum(int handle)
{
	struct object *obj;
	short num;
	pthread_mutex_lock(&m_lock);
	obj = m_find(handle);
	num = obj ? obj->err_num : 0;
	pthread_mutex_unlock(&m_lock);
	return num;
}

void Error_ErrDesc(int handle, char16_t **msg)
{
	struct object *obj;
	pthread_mutex_lock(&m_lock);
	obj = m_find(handle);
	*msg = (obj && obj->err_num) ? SysAllocString(obj->err_desc) : NULL;
	pthread_mutex_unlock(&m_lock);
}

void Simple_StartGpsGate(int handle)
{
	m_begin(handle);
	m_started = 1;
	pthread_mutex_unlock(&m_lock);
}

void Simple_Open(int handle, const char16_t *name)
{
	struct object *obj = m_begin(handle);
	if(obj && !m_started)
	{
		m_fail(obj, 1, u"the gate is not started");
	}
	else if(obj && (!name || !name[0]))
	{
		m_fail(obj, 2, u"the name is empty");
	}
	else if(obj)
	{
		SysFreeString(obj->name);
		obj->name = SysAllocString(name);
	}
	pthread_mutex_unlock(&m_lock);
}

void Simple_Close(int handle)
{
	struct object *obj = m_begin(handle);
	if(obj)
	{
		m_detach(obj);
	}
	pthread_mutex_unlock(&m_lock);
}

/* Queues a copy of data for every other connection open on the writer's channel. */
void Simple_Write(int handle, const char16_t *data)
{
	struct object *obj = m_begin(handle), *other;
	struct item *it;
	int i;
	if(obj && !obj->name)
	{
		m_fail(obj, 3, u"the connection is not open");
	}
	for(i = 1; obj && obj->name && i < m_count; i++)
	{
		other = m_objects[i];
		if(other && other != obj && other->name && m_same(other->name, obj->name))
		{
			it = calloc(1, sizeof(struct item));
			it->text = SysAllocString(data);
			if(other->last)
			{
				other->last->next = it;
			}
			else
			{
				other->first = it;
			}
			other->last = it;
		}
	}
	pthread_cond_broadcast(&m_queued);
	pthread_mutex_unlock(&m_lock);
}

/* Every caller passes a timeout of -1: wait until data is queued or the connection is closed. */
int Simple_Read(int handle, int timeout, char16_t **str)
{
	struct object *obj;
	struct item *it;
	int read = 0;
	pthread_mutex_lock(&m_lock);
	while((obj = m_find(handle)) && obj->name && !obj->first)
	{
		pthread_cond_wait(&m_queued, &m_lock);
	}
	if(obj && obj->name)
	{
		it = obj->first;
		obj->first = it->next;
		if(!obj->first)
		{
			obj->last = NULL;
		}
		*str = it->text;
		free(it);
		read = 1;
	}
	pthread_mutex_unlock(&m_lock);
	return read;
}

/* The licence registration: the stand-in refuses every one. */
void L_Reg(int handle, const char16_t *e, const char16_t *k, int d)
{
	struct object *obj = m_begin(handle);
	if(obj)
	{
		m_fail(obj, 4, u"the registration is refused");
	}
	pthread_mutex_unlock(&m_lock);
}
